/*
 * Wrap a charge as a state effect for establishing or discharging it.
 */
using Pelveza.Persistence;

namespace Pelveza.Circulation;

public sealed record EstablishChargeEffect(Charge Charge) : StateEffect;

public sealed record DischargeChargeEffect(Charge Charge) : StateEffect;
