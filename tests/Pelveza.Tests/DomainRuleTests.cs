/*
 * Exercises the domain types on their own, with no host or database: each test builds a value
 * through its factory, drives it through state changes and asserts on the Result each change
 * returns, so both the accepted path and each named error are pinned. Every change takes the
 * version it expects and hands back a new value, which is why a test can still call a method on
 * the earlier variable and see the earlier state.
 */
using Pelveza.Acquisitions;
using Pelveza.Circulation;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Xunit;

namespace Pelveza.Tests;

public class DomainRuleTests
{
    [Fact]
    public void An_item_cannot_be_withdrawn_twice_and_only_a_missing_item_is_found()
    {
        var item = Item.Create("B0001", null, null).Value;
        var withdrawn = item.Withdraw(item.Version);
        Assert.True(withdrawn.IsSuccess);
        Assert.Equal(ItemStatus.Withdrawn, withdrawn.Value.Status);
        // A successful change advances the version by exactly one step, Version.Next() of the
        // version passed in.
        Assert.Equal(item.Version.Next(), withdrawn.Value.Version);
        Assert.Equal(DomainErrors.ItemAlreadyWithdrawn, withdrawn.Value.Withdraw(withdrawn.Value.Version).Error);
        // item is the value from before the withdrawal and was never marked missing, so MarkFound
        // is refused with ItemNotMissing.
        Assert.Equal(DomainErrors.ItemNotMissing, item.MarkFound(item.Version).Error);
        // A barcode of only spaces counts as no barcode.
        Assert.Equal(DomainErrors.ItemBarcodeRequired, Item.Create("  ", null, null).Error);
    }

    [Fact]
    public void A_location_keeps_its_code_and_a_retired_one_is_not_renamed()
    {
        Assert.Equal(DomainErrors.LocationCodeRequired, Location.Create("", "").Error);
        // Surrounding spaces are trimmed from the code, so " MAIN " is kept as "MAIN".
        var location = Location.Create(" MAIN ", "Main").Value;
        Assert.Equal("MAIN", location.Code);
        var retired = location.Deactivate(location.Version).Value;
        // Once deactivated, a location refuses a rename and a second deactivation, each with its
        // own error.
        Assert.Equal(DomainErrors.LocationNotActive, retired.Rename("Other", retired.Version).Error);
        Assert.Equal(DomainErrors.LocationAlreadyRetired, retired.Deactivate(retired.Version).Error);
    }

    [Fact]
    public void A_loan_renews_only_to_a_later_date_and_is_returned_once()
    {
        var due = new DateTimeOffset(2030, 1, 31, 0, 0, 0, TimeSpan.Zero);
        var loan = Loan.Issue(LoanId.New(), MemberId.New(), ItemId.New(), due).Value;
        // Renewing to the current due date is refused; only a strictly later date is accepted, as
        // the 14-day renewal below shows.
        Assert.Equal(LoanErrors.RenewalNotLater, loan.Renew(due, loan.Version).Error);
        var renewed = loan.Renew(due.AddDays(14), loan.Version).Value;
        var returned = renewed.Return(renewed.Version).Value;
        Assert.Equal(LoanStatus.Returned, returned.Status);
        Assert.Equal(LoanErrors.NotActive, returned.Return(returned.Version).Error);
        Assert.Equal(LoanErrors.NotActive, returned.Renew(due.AddDays(30), returned.Version).Error);
        // The default DateTimeOffset is read as no due date at all.
        Assert.Equal(LoanErrors.DueDateRequired, Loan.Issue(LoanId.New(), MemberId.New(), ItemId.New(), default).Error);
    }

    [Fact]
    public void An_outstanding_charge_blocks_issue_and_renewal_before_the_item_check()
    {
        // With both conditions true the charge error is the one reported, so the charge check runs
        // before the item check; the second argument can be left out, as the third call shows.
        Assert.Equal(ChargeErrors.OutstandingChargeBlocksAct, CirculationEligibility.ForIssue(true, true).Error);
        Assert.Equal(LoanErrors.ItemAlreadyOnLoan, CirculationEligibility.ForIssue(false, true).Error);
        Assert.True(CirculationEligibility.ForIssue(false).IsSuccess);
        Assert.True(CirculationEligibility.ForRenewal(true).IsFailure);
    }

    [Fact]
    public void The_overdue_fine_counts_whole_days_past_grace_and_respects_the_cap()
    {
        var due = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Worked example: 7.9 days late counts as 7 whole days, less 2 days of grace leaves 5, and
        // 5 × 0.50 = 2.50; a cap of 0 does not limit the fine.
        Assert.Equal(2.50m, OverdueFine.Compute(due, due.AddDays(7.9), 0.50m, 2, 0m));
        // The same 5 chargeable days give 2.50, but the 2.00 cap holds the fine at 2.00.
        Assert.Equal(2.00m, OverdueFine.Compute(due, due.AddDays(7), 0.50m, 2, 2.00m));
        // Two days late falls within the 2-day grace, so nothing is charged.
        Assert.Equal(0m, OverdueFine.Compute(due, due.AddDays(2), 0.50m, 2, 0m));
        Assert.Equal(0m, OverdueFine.Compute(due, due.AddDays(30), 0m, 0, 0m));
    }

    [Fact]
    public void An_acquisition_order_is_not_received_after_it_was_cancelled_nor_over_received()
    {
        var order = AcquisitionOrder.Place("PO-1", "Supplier", ResourceId.New(), 10).Value;
        // Receiving 11 of 10 ordered is refused; receiving 6 leaves the order partially received,
        // and cancelling it keeps the 6 already counted.
        Assert.Equal(AcquisitionErrors.OverReceipt, order.Receive(11, order.Version).Error);
        var partial = order.Receive(6, order.Version).Value;
        Assert.Equal(AcquisitionOrderStatus.PartiallyReceived, partial.Status);
        var cancelled = partial.Cancel(partial.Version).Value;
        Assert.Equal(6, cancelled.QuantityReceived);
        Assert.Equal(AcquisitionErrors.OrderNotOpen, cancelled.Receive(1, cancelled.Version).Error);
        Assert.Equal(AcquisitionErrors.OrderNotCancellable, cancelled.Cancel(cancelled.Version).Error);
        Assert.Equal(AcquisitionErrors.QuantityInvalid, AcquisitionOrder.Place("PO-2", "S", ResourceId.New(), 0).Error);
    }
}
