/*
 * Maps the circulation tables for Entity Framework and turns circulation state effects into
 * persistence contributions. Members and loans are added as tracked rows when established, then
 * superseded by comparing their Version column and writing only the columns each effect may
 * change. Reservations, holds and charges carry no version. They are written by raw SQL run after
 * the flush, with one affected row expected, so a duplicate insert or a delete that finds nothing
 * does not count as done. Effects of any other kind yield an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;

namespace Pelveza.Circulation.Persistence.Postgres;

/// <summary>
/// The circulation tables and the effects that write them. Members and loans are inserted, and
/// superseded at the version the caller read. Reservations, holds and charges are pairings: one
/// is established by an insert that must add its row (an existing pairing is never overwritten),
/// and consumed or discharged by a delete that must remove it (a competing act may have
/// consumed it first).
/// </summary>
public sealed class CirculationPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MemberRow>(e =>
        {
            // Status is stored as the enum's name, the form ToRow writes. The check admits only
            // 'Active', so a member with any other status fails at the database.
            e.ToTable("members", static t => t.HasCheckConstraint("ck_members_status", "\"Status\" IN ('Active')"));
            e.HasKey(x => x.Id);
            e.Property(x => x.DisplayName).IsRequired();
            e.Property(x => x.Status).IsRequired();
            // Marked as Entity Framework's concurrency token; the superseding effects below also
            // name this column as the one compared.
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        modelBuilder.Entity<LoanRow>(e =>
        {
            e.ToTable("loans", static t => t.HasCheckConstraint("ck_loans_status", "\"Status\" IN ('Active', 'Returned')"));
            e.HasKey(x => x.Id);
            // These two indexes serve the loan store's filter by member and its on-loan check by
            // item.
            e.HasIndex(x => x.MemberId);
            e.HasIndex(x => x.ItemId);
            e.Property(x => x.Status).IsRequired();
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        modelBuilder.Entity<ReservationRow>(e =>
        {
            e.ToTable("reservations");
            // The composite key allows one reservation per member and resource. It is also the
            // conflict that makes a second insert of the same pair do nothing.
            e.HasKey(x => new { x.MemberId, x.ResourceId });
            e.HasIndex(x => x.ResourceId);
        });
        modelBuilder.Entity<HoldRow>(e =>
        {
            e.ToTable("holds");
            e.HasKey(x => new { x.MemberId, x.ItemId });
        });
        modelBuilder.Entity<ChargeRow>(e =>
        {
            e.ToTable("charges");
            e.HasKey(x => new { x.MemberId, x.LoanId });
        });
    }

    /// <summary>
    /// Each handled effect maps to exactly one contribution. A supersede compares against
    /// ExpectedVersion, the version the caller read, not the Version on the row being written. It
    /// names only the columns the act may change: contact details for a member, DueOn for a
    /// renewal, Status for a return. For example, a renewal read at version 3 targets DueOn at
    /// version 3 only.
    /// </summary>
    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect) => effect switch
    {
        EstablishMemberEffect establish => [new AddTrackedRow(ToRow(establish.Member))],
        // The display name and status stay as established.
        UpdateMemberContactEffect update =>
        [
            new CompareAndSupersedeRow(ToRow(update.Member),
                [nameof(MemberRow.Phone), nameof(MemberRow.Email), nameof(MemberRow.Address), nameof(MemberRow.ExternalMemberId)],
                nameof(MemberRow.Version), update.ExpectedVersion.Value),
        ],
        IssueLoanEffect issue => [new AddTrackedRow(ToRow(issue.Loan))],
        RenewLoanEffect renew =>
            [new CompareAndSupersedeRow(ToRow(renew.Loan), [nameof(LoanRow.DueOn)], nameof(LoanRow.Version), renew.ExpectedVersion.Value)],
        ReturnLoanEffect ret =>
            [new CompareAndSupersedeRow(ToRow(ret.Loan), [nameof(LoanRow.Status)], nameof(LoanRow.Version), ret.ExpectedVersion.Value)],
        PlaceReservationEffect place => [Establish(
            $"""
            INSERT INTO reservations ("MemberId", "ResourceId", "PlacedAt")
            VALUES ({place.Reservation.MemberId.Value}, {place.Reservation.ResourceId.Value}, {place.Reservation.PlacedAt})
            ON CONFLICT DO NOTHING
            """)],
        ConsumeReservationEffect consume => [Consume(
            $"""DELETE FROM reservations WHERE "MemberId" = {consume.Reservation.MemberId.Value} AND "ResourceId" = {consume.Reservation.ResourceId.Value}""")],
        EstablishHoldEffect hold => [Establish(
            $"""
            INSERT INTO holds ("MemberId", "ItemId", "CollectBy")
            VALUES ({hold.Hold.MemberId.Value}, {hold.Hold.ItemId.Value}, {hold.Hold.CollectBy})
            ON CONFLICT DO NOTHING
            """)],
        ConsumeHoldEffect consume => [Consume(
            $"""DELETE FROM holds WHERE "MemberId" = {consume.Hold.MemberId.Value} AND "ItemId" = {consume.Hold.ItemId.Value}""")],
        EstablishChargeEffect charge => [Establish(
            $"""
            INSERT INTO charges ("MemberId", "LoanId", "Amount")
            VALUES ({charge.Charge.MemberId.Value}, {charge.Charge.LoanId.Value}, {charge.Charge.Amount})
            ON CONFLICT DO NOTHING
            """)],
        DischargeChargeEffect discharge => [Consume(
            $"""DELETE FROM charges WHERE "MemberId" = {discharge.Charge.MemberId.Value} AND "LoanId" = {discharge.Charge.LoanId.Value}""")],
        _ => [],
    };

    /// <summary>
    /// An establishing insert expects one affected row. With ON CONFLICT DO NOTHING, a pairing that
    /// already exists yields zero, which does not meet that count, and the existing row is left as
    /// it was.
    /// </summary>
    private static PostFlushCommand Establish(FormattableString insert) => new(insert, 1, GuardedOperation.Establishment);

    /// <summary>
    /// A consuming delete names the pairing by its full key and expects one removed row; zero means
    /// a competing act removed it first.
    /// </summary>
    private static PostFlushCommand Consume(FormattableString delete) => new(delete, 1, GuardedOperation.Consumption);

    private static MemberRow ToRow(Member m) => new()
    {
        Id = m.Id.Value, DisplayName = m.DisplayName, Phone = m.Phone, Email = m.Email, Address = m.Address,
        ExternalMemberId = m.ExternalMemberId, Status = m.Status.ToString(), Version = m.Version.Value,
    };

    private static LoanRow ToRow(Loan l) => new()
    {
        Id = l.Id.Value, MemberId = l.MemberId.Value, ItemId = l.ItemId.Value, DueOn = l.DueOn,
        Status = l.Status.ToString(), Version = l.Version.Value,
    };
}
