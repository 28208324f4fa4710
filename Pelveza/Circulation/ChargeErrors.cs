/*
 * Holds the error values charge rules return: one for a non-positive amount, one for an
 * outstanding charge that blocks an act.
 */
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public static class ChargeErrors
{
    public static readonly Pelveza.Kernel.Error AmountMustBePositive = new("charge.amount_must_be_positive", "A charge amount must be greater than zero.");
    public static readonly Pelveza.Kernel.Error OutstandingChargeBlocksAct = new("circulation.outstanding_charge_blocks_act", "The member is under an outstanding charge and is not eligible for this act.");
}
