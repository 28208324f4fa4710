/*
 * Drives the host as the Development fixture's Librarian over HTTP, one test per area: locations,
 * titles, copies, acquisitions, members, loans, reservations, principals, standing authority,
 * configuration, import and export, reports and backup. HostUnderTest starts the host's own
 * Program against a migrated database and a temporary folder, and it is shared by all tests in the
 * class, so codes, barcodes and references are made unique and counts that span tests use lower
 * bounds. Act asserts the outcome an operation reports, and Get and Post assert the HTTP status;
 * expectedVersion values step by one for each accepted change. AdmittedCertificate places a
 * serving certificate in the store and records its admission before the host starts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pelveza.Contracts;
using Pelveza.DatabaseBackup;
using Pelveza.ServiceHost.Backup;
using Pelveza.InstallationModel;
using Pelveza.ProvenanceStore;
using Xunit;

namespace Pelveza.Tests;

/// <summary>
/// The host's jobs through its Program.cs as it starts in Development, acting as the Development
/// fixture's Librarian (a loopback request that names nobody).
/// </summary>
[Collection(ProvisionedDatabase.Collection)]
public sealed class HostTests(HostUnderTest host) : IClassFixture<HostUnderTest>
{
    /// <summary>
    /// Computed once, when the class is first used, as a round-trip ISO 8601 string 14 days ahead;
    /// it is used wherever a due or collect-by date only needs to lie in the future.
    /// </summary>
    static readonly string Later = DateTimeOffset.UtcNow.AddDays(14).ToString("O");

    [Fact]
    public async Task Health_and_readiness_answer()
    {
        // Both routes need only the host to be up and report their state in a status field.
        Assert.Equal("ok", (await host.Get("/health"))!["status"]!.ToString());
        Assert.Equal("ready", (await host.Get("/ready"))!["status"]!.ToString());
    }

    [Fact]
    public async Task Locations_are_created_updated_deactivated_listed_and_their_history_read()
    {
        var code = "L" + Unique();
        // The create reply carries the new location's id under locationId.
        var id = Id((await host.Act("/operations/create-location", new { code, name = "Main" }))["locationId"]);
        // The same code a second time is answered DuplicateCode.
        await host.Act("/operations/create-location", new { code, name = "Again" }, "DuplicateCode");
        await host.Act("/operations/update-location", new { locationId = id, name = "Main Library", expectedVersion = 0 });
        // Version 0 is stale after the update, so this is a ConcurrencyConflict; the next line
        // uses version 1.
        await host.Act("/operations/deactivate-location", new { locationId = id, expectedVersion = 0 }, "ConcurrencyConflict");
        await host.Act("/operations/deactivate-location", new { locationId = id, expectedVersion = 1 });

        var listed = (await host.Get("/locations"))!.AsArray().Single(l => Id(l!["id"]) == id)!;
        Assert.Equal(("Main Library", "Retired"), (listed["name"]!.ToString(), listed["status"]!.ToString()));
        // Create, update and deactivate leave version 2 and three history occurrences.
        Assert.Equal(2, (int)(await host.Get($"/locations/{id}"))!["version"]!);
        await host.Get($"/locations/{Guid.NewGuid()}", HttpStatusCode.NotFound);
        Assert.Equal(3, (await host.Get($"/locations/{id}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task Titles_are_created_updated_retired_listed_and_their_history_read()
    {
        var title = "Title " + Unique();
        var id = Id((await host.Act("/operations/create-resource", new { title, author = "A. Writer" }))["resourceId"]);
        await host.Act("/operations/update-resource", new { resourceId = id, title, author = "B. Writer", expectedVersion = 0 });
        // Create at version 0, update to 1, retire from 1, so the title ends at version 2.
        await host.Act("/operations/retire-resource", new { resourceId = id, expectedVersion = 1 });

        // The unique title makes the search return this one title only.
        var listed = (await host.Get($"/resources?search={Uri.EscapeDataString(title)}"))!.AsArray().Single()!;
        Assert.Equal(("B. Writer", "Retired"), (listed["author"]!.ToString(), listed["status"]!.ToString()));
        Assert.Equal(2, (int)(await host.Get($"/resources/{id}"))!["version"]!);
        Assert.Equal(3, (await host.Get($"/resources/{id}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task A_copy_is_created_linked_transferred_marked_missing_and_found_withdrawn_and_another_written_off()
    {
        var (resource, location, item) = await Copy();
        var elsewhere = await Location();
        await host.Act("/operations/link-item", new { itemId = item, resourceId = resource, expectedVersion = 0 });
        // Each accepted act raises the item's version by one, so the chain runs from 0 to 5.
        await host.Act("/operations/transfer-item", new { itemId = item, locationId = elsewhere, expectedVersion = 1 });
        await host.Act("/operations/mark-item-missing", new { itemId = item, expectedVersion = 2 });
        await host.Act("/operations/mark-item-found", new { itemId = item, expectedVersion = 3 });
        await host.Act("/operations/withdraw-item", new { itemId = item, expectedVersion = 4 });
        // A withdrawn copy can no longer be marked missing.
        await host.Act("/operations/mark-item-missing", new { itemId = item, expectedVersion = 5 }, "InvalidRequest");

        var other = await Item(null, location);
        // A copy must be missing before it is written off: from its first state write-off is
        // refused, and after mark-item-missing it is accepted.
        await host.Act("/operations/write-off-item", new { itemId = other, expectedVersion = 0 }, "InvalidRequest");
        await host.Act("/operations/mark-item-missing", new { itemId = other, expectedVersion = 0 });
        await host.Act("/operations/write-off-item", new { itemId = other, expectedVersion = 1 });

        var copy = (await host.Get($"/items/{item}"))!;
        Assert.Equal((elsewhere.ToString(), "Withdrawn"), (copy["locationId"]!.ToString(), copy["status"]!.ToString()));
        // A written-off copy lists with the status Withdrawn.
        Assert.Equal("Withdrawn", (await host.Get("/items"))!.AsArray().Single(i => Id(i!["id"]) == other)!["status"]!.ToString());
        // Six occurrences: creation and the five accepted acts.
        Assert.Equal(6, (await host.Get($"/items/{item}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task An_acquisition_order_is_placed_received_in_part_and_cancelled()
    {
        var (resource, location, _) = await Copy();
        var reference = "PO-" + Unique();
        var order = Id((await host.Act("/operations/place-acquisition-order",
            new { reference, supplier = "Books Ltd", resourceId = resource, quantityOrdered = 3 }))["orderId"]);
        // A reused reference is refused even with a different supplier and quantity.
        var again = await host.Act("/operations/place-acquisition-order", new { reference, supplier = "Other Ltd", resourceId = resource, quantityOrdered = 1 }, "DuplicateCode");
        Assert.Equal("An order with this reference already exists.", again["message"]!.ToString());
        var barcode = "ACQ-" + Unique();
        // Receiving one barcode creates one copy at the location, which the search below finds.
        await host.Act("/operations/receive-acquisition", new { orderId = order, barcodes = new[] { barcode }, locationId = location, expectedVersion = 0 });
        await host.Act("/operations/cancel-acquisition-order", new { orderId = order, expectedVersion = 1 });
        // Once cancelled, the order refuses further receipts.
        await host.Act("/operations/receive-acquisition", new { orderId = order, barcodes = new[] { "ACQ-" + Unique() }, locationId = location, expectedVersion = 2 }, "InvalidRequest");

        var placed = (await host.Get($"/acquisition-orders/{order}"))!;
        // The count received stays at 1 after cancellation.
        Assert.Equal(("Cancelled", 1), (placed["status"]!.ToString(), (int)placed["quantityReceived"]!));
        Assert.Single((await host.Get($"/items?search={barcode}"))!.AsArray());
        Assert.Contains((await host.Get("/acquisition-orders"))!.AsArray(), o => Id(o!["id"]) == order);
        Assert.Equal(3, (await host.Get($"/acquisition-orders/{order}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task A_member_is_admitted_and_the_contact_updated_once_the_act_is_assigned()
    {
        var member = await Member();
        var update = new { memberId = member, expectedVersion = 0, phone = "555-0100", email = "reader@example.org", address = (string?)null, externalMemberId = (string?)null };
        // Before the act is assigned, the update is answered Unauthorized as an operation outcome,
        // not as an HTTP error.
        await host.Act("/operations/update-member-contact", update, "Unauthorized");
        await Assign(HostUnderTest.Librarian, "Circulation.UpdateMemberContact");
        await host.Act("/operations/update-member-contact", update);

        Assert.Equal("555-0100", (await host.Get($"/members/{member}"))!["phone"]!.ToString());
        Assert.Contains((await host.Get("/members"))!.AsArray(), m => Id(m!["id"]) == member);
        // Admission and the contact update make two history occurrences.
        Assert.Equal(2, (await host.Get($"/members/{member}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task Loans_are_issued_renewed_and_returned_and_an_open_charge_blocks_them_until_discharged()
    {
        var member = await Member();
        var (_, location, item) = await Copy();
        var loan = Guid.NewGuid();
        await host.Act("/operations/issue-loan", new { subjectLoanId = loan, memberId = member, itemId = item, dueOn = Later });
        // The same copy cannot be issued to a second member while its loan is open.
        await host.Act("/operations/issue-loan", new { subjectLoanId = Guid.NewGuid(), memberId = await Member(), itemId = item, dueOn = Later }, "Invalid");
        // Renewal from version 0 moves the loan to version 1, which the later renew and return
        // use.
        await host.Act("/operations/renew-loan", new { loanId = loan, newDueOn = DateTimeOffset.UtcNow.AddDays(28), expectedVersion = 0 });

        await host.Act("/operations/establish-charge", new { memberId = member, loanId = loan, amount = 2.5m });
        Assert.Equal(2.5m, (decimal)(await host.Get($"/members/{member}/balance"))!["balance"]!);
        var second = new { subjectLoanId = Guid.NewGuid(), memberId = member, itemId = await Item(null, location), dueOn = Later };
        // With a charge open, the member can neither take a new loan nor renew; returning is still
        // accepted.
        await host.Act("/operations/issue-loan", second, "Invalid");
        await host.Act("/operations/renew-loan", new { loanId = loan, newDueOn = DateTimeOffset.UtcNow.AddDays(42), expectedVersion = 1 }, "Invalid");
        await host.Act("/operations/return-loan", new { loanId = loan, expectedVersion = 1 });
        // Discharging the charge brings the balance back to 0, and the held-back second loan then
        // issues.
        await host.Act("/operations/discharge-charge", new { memberId = member, loanId = loan });
        Assert.Equal(0m, (decimal)(await host.Get($"/members/{member}/balance"))!["balance"]!);
        await host.Act("/operations/issue-loan", second);

        Assert.Equal("Returned", (await host.Get($"/loans/{loan}"))!["status"]!.ToString());
        // The returned loan and the second loan both list for the member.
        Assert.Equal(2, (await host.Get($"/loans?memberId={member}"))!.AsArray().Count);
        // Issued, renewed, charged, returned, discharged.
        Assert.Equal(5, (await host.Get($"/loans/{loan}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task A_reservation_is_placed_and_fulfilled_and_its_hold_collected_another_lapsed()
    {
        var member = await Member();
        var (resource, location, item) = await Copy();
        var reserve = new { memberId = member, resourceId = resource };
        await host.Act("/operations/place-reservation", reserve);
        Assert.Contains((await host.Get($"/resources/{resource}/reservations"))!.AsArray(), r => Id(r!["memberId"]) == member);
        // Fulfilling the reservation removes it from the title's list and creates a hold on the
        // copy for the member.
        await host.Act("/operations/fulfill-reservation", new { memberId = member, resourceId = resource, itemId = item, collectBy = Later });
        Assert.Empty((await host.Get($"/resources/{resource}/reservations"))!.AsArray());
        Assert.Contains((await host.Get($"/members/{member}/holds"))!.AsArray(), h => Id(h!["itemId"]) == item);
        // Collecting the hold issues a loan on the held copy.
        var collected = await host.Act("/operations/collect-hold", new { subjectLoanId = Guid.NewGuid(), memberId = member, itemId = item, dueOn = Later });
        Assert.Equal(item, Id(collected["loan"]!["itemId"]));

        var another = await Item(resource, location);
        // The same reservation body can be placed again once the first was fulfilled.
        await host.Act("/operations/place-reservation", reserve);
        await host.Act("/operations/fulfill-reservation", new { memberId = member, resourceId = resource, itemId = another, collectBy = Later });
        await host.Act("/operations/lapse-hold", new { memberId = member, itemId = another });
        // A lapsed hold is gone, so lapsing it again is answered NotFound.
        await host.Act("/operations/lapse-hold", new { memberId = member, itemId = another }, "NotFound");
        Assert.Empty((await host.Get($"/members/{member}/holds"))!.AsArray());
    }

    [Fact]
    public async Task A_reconstitution_boundary_is_declared_and_read()
    {
        var declared = await host.Act("/operations/declare-reconstitution-boundary", new { subjectDeclarationId = Guid.NewGuid(), basis = "Restored from the night-before backup." });
        Assert.NotNull(declared["declaration"]);
        // After the declaration, the boundary reads as declared and its history has at least one
        // occurrence.
        Assert.True((bool)(await host.Get("/reconstitution-boundary"))!["declared"]!);
        Assert.NotEmpty((await host.Get("/reconstitution-boundary/history"))!["occurrences"]!.AsArray());
    }

    [Fact]
    public async Task A_principal_is_established_suspended_restored_and_retired()
    {
        // Listing principals is forbidden until the Read act is assigned.
        await host.Get("/principals", HttpStatusCode.Forbidden);
        await Assign(HostUnderTest.Librarian, "PrincipalAdministration.Read");
        await Assign(HostUnderTest.Librarian, "PrincipalAdministration.History");
        var principal = Guid.NewGuid();
        await host.Act("/operations/establish-principal", new { subjectPrincipalId = principal, displayName = "Sam Shelver", category = "Human", initialRecognition = "Active" });
        await host.Act("/operations/suspend-principal", new { subjectPrincipalId = principal, expectedVersion = 0 });
        await host.Act("/operations/restore-principal", new { subjectPrincipalId = principal, expectedVersion = 1 });
        await host.Act("/operations/retire-principal", new { subjectPrincipalId = principal, expectedVersion = 2 });
        // A retired principal cannot be restored.
        await host.Act("/operations/restore-principal", new { subjectPrincipalId = principal, expectedVersion = 3 }, "Invalid");

        Assert.Equal("Retired", (await host.Get($"/principals/{principal}"))!["recognition"]!.ToString());
        Assert.Contains((await host.Get("/principals"))!.AsArray(), p => Id(p!["id"]) == principal);
        // Establish, suspend, restore and retire make four occurrences.
        Assert.Equal(4, (await host.Get($"/principals/{principal}/history"))!["occurrences"]!.AsArray().Count);
    }

    [Fact]
    public async Task Standing_authority_is_assigned_listed_and_revoked_and_the_protected_acts_listed()
    {
        // The list of protected acts needs AuthorizationPolicy.Read.
        await host.Get("/protected-acts", HttpStatusCode.Forbidden);
        await Assign(HostUnderTest.Librarian, "AuthorizationPolicy.Read");
        Assert.Contains((await host.Get("/protected-acts"))!.AsArray(), a => a!["act"]!.ToString() == "Circulation.IssueLoan");

        var clerk = HostUnderTest.Clerk;
        await Assign(clerk, "Location.Read");
        Assert.Contains((await host.Get($"/principals/{clerk}/standing-authority"))!.AsArray(), a => a!["act"]!.ToString() == "Location.Read");
        // Revoking with the same act and null scope removes the only assignment.
        await host.Act("/operations/revoke-standing-authority", new { subjectPrincipalId = clerk, act = "Location.Read", scope = (string?)null });
        Assert.Empty((await host.Get($"/principals/{clerk}/standing-authority"))!.AsArray());
        // An act name that is not a protected act is refused as Invalid.
        await host.Act("/operations/assign-standing-authority", new { subjectPrincipalId = clerk, act = "Location.Fly", scope = (string?)null }, "Invalid");
    }

    [Fact]
    public async Task The_institutional_configuration_is_read_and_set()
    {
        await host.Get("/institutional-configuration", HttpStatusCode.Forbidden);
        await Assign(HostUnderTest.Librarian, "InstitutionalConfiguration.Read");
        await Assign(HostUnderTest.Librarian, "InstitutionalConfiguration.Change");
        var before = (await host.Get("/institutional-configuration"))!;
        // The expected version is taken from the current configuration, so the set succeeds
        // whatever earlier runs left; the stale set with version 0 next is then a
        // ConcurrencyConflict.
        await host.Act("/operations/set-institutional-configuration", new { institutionName = "Riverside Library", loanPeriodDays = 21, expectedVersion = (long)before["version"]! });
        await host.Act("/operations/set-institutional-configuration", new { institutionName = "Stale Library", loanPeriodDays = 14, expectedVersion = 0 }, "ConcurrencyConflict");

        var after = (await host.Get("/institutional-configuration"))!;
        Assert.Equal(("Riverside Library", 21, true), (after["institutionName"]!.ToString(), (int)after["loanPeriodDays"]!, (bool)after["isConfigured"]!));
    }

    [Fact]
    public async Task Institutional_records_are_imported_and_exported()
    {
        var code = "IMP" + Unique();
        // Families 1 to 4 hold locations, titles, copies and members; the copy row names its title
        // and location by the values in the first two datasets.
        var import = new { datasets = new object[]
        {
            new { family = 1, csv = $"code,name\n{code},Imported branch\n" },
            new { family = 2, csv = $"title,author\nImported {code},I. Author\n" },
            new { family = 3, csv = $"barcode,resource_title,location_code\nB-{code},Imported {code},{code}\n" },
            new { family = 4, csv = $"display_name\nImported reader {code}\n" },
        } };
        // Both import and export are refused until their acts are assigned.
        await host.Act("/operations/import-institutional-records", import, "Unauthorized");
        await host.Get("/institutional-records", HttpStatusCode.Forbidden);
        await Assign(HostUnderTest.Librarian, "Migration.Import");
        await Assign(HostUnderTest.Librarian, "Migration.Export");
        // An accepted import reports the outcome Imported, with counts per family; one item was
        // accepted here.
        var imported = await host.Act("/operations/import-institutional-records", import, "Imported");
        Assert.Equal(1, (int)imported["accepted"]!["Items"]!);

        var exported = (await host.Get("/institutional-records"))!["datasets"]!.AsArray();
        // The exported copies dataset contains the imported row as it was given.
        Assert.Contains($"B-{code},Imported {code},{code}", exported.Single(d => (int)d!["family"]! == 3)!["csv"]!.ToString());
    }

    [Fact]
    public async Task The_four_reports_are_read()
    {
        var member = await Member();
        var (resource, _, item) = await Copy();
        // A due date in the past makes this loan overdue at once.
        await host.Act("/operations/issue-loan", new { subjectLoanId = Guid.NewGuid(), memberId = member, itemId = item, dueOn = DateTimeOffset.UtcNow.AddDays(-1) });
        await host.Act("/operations/place-acquisition-order", new { reference = "PO-" + Unique(), supplier = "Books Ltd", resourceId = resource, quantityOrdered = 2 });

        await host.Get("/reports/overdue-loans", HttpStatusCode.Forbidden);
        await Assign(HostUnderTest.Librarian, "Report.OverdueLoans");
        Assert.Contains((await host.Get("/reports/overdue-loans"))!["loans"]!.AsArray(), l => Id(l!["itemId"]) == item);
        // The database is shared with other tests, so the summary counts are checked as lower
        // bounds; the order of 2 with nothing received gives at least 2 outstanding copies.
        Assert.True((int)(await host.Get("/reports/collection-summary"))!["itemsActive"]! >= 1);
        Assert.True((int)(await host.Get("/reports/outstanding-acquisitions"))!["copiesOutstanding"]! >= 2);
        var occurrences = (await host.Post("/reports/occurrences", new { type = "LoanIssued" }))!["occurrences"]!.AsArray();
        Assert.NotEmpty(occurrences);
    }

    [Fact]
    public async Task The_backup_schedule_is_read_and_set_and_a_due_backup_dumps_a_database_that_restores()
    {
        Assert.Equal("Off", (await host.Get("/backup/schedule"))!["cadence"]!.ToString());
        // A relative folder is refused with 400 and a reason asking for a full path.
        var refused = await host.Post("/backup/schedule", new { cadence = "Daily", destination = "backups" }, HttpStatusCode.BadRequest);
        Assert.StartsWith("Choose a full folder path", refused!["reason"]!.ToString());
        var destination = Path.Combine(host.Folder, "dumps");
        var set = (await host.Post("/backup/schedule", new { cadence = "Daily", hourLocal = 0, destination }))!;
        // With hour 0 the summary reads midnight, and the destination is echoed back.
        Assert.Equal((true, "Backs up every day at 00:00.", destination), ((bool)set["scheduled"]!, set["summary"]!.ToString(), set["destination"]!.ToString()));

        // The test takes the run the background loop would take at its next check.
        var service = host.Factory.Services.GetServices<IHostedService>().OfType<ScheduledBackupService>().Single();
        // Stopping the hosted service first keeps its loop from taking the run, so the call below
        // is the only one.
        await service.StopAsync(CancellationToken.None);
        var artifact = service.RunIfDue();
        // The due run returns the path of the dump it wrote under the destination.
        Assert.True(artifact is not null && File.Exists(artifact) && artifact.StartsWith(destination), artifact);
        Assert.NotNull((await host.Get("/backup/schedule"))!["lastRunUtc"]!.GetValue<DateTimeOffset?>());
        // Right after a run the backup is no longer due, so a second call returns null.
        Assert.Null(service.RunIfDue());

        using var target = new ProvisionedDatabase("host");
        // Migration is activated on the empty target for the restore and relinquished in the
        // finally block, so the activation is given up even if the restore throws.
        target.Execute(target.Name, "SELECT pelveza_activate_migration()", "pelveza_migration_activation");
        ArtifactCheck restore;
        try { restore = RestoreOperation.Run(target.Host, target.Port, target.Name, artifact); }
        finally { target.Execute(target.Name, "SELECT pelveza_relinquish_migration()", "pelveza_migration_activation"); }
        Assert.True(restore.Passed, restore.Detail);
        // The Librarian's display name in the restored principals table shows the dump carried the
        // host's records.
        Assert.Equal("Dana Whitfield", target.Scalar<string>("pelveza_app", $"select \"DisplayName\" from principals where \"Id\" = '{HostUnderTest.Librarian}'"));
    }

    /// <summary>
    /// Eight hex characters from a new Guid, enough to keep codes distinct across tests sharing one
    /// database.
    /// </summary>
    static string Unique() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Ids come back as JSON strings and are parsed as Guids.
    /// </summary>
    static Guid Id(JsonNode? node) => Guid.Parse(node!.ToString());

    /// <summary>
    /// Assigns the act with no scope and asserts it is accepted.
    /// </summary>
    Task Assign(Guid principal, string act) =>
        host.Act("/operations/assign-standing-authority", new { subjectPrincipalId = principal, act, scope = (string?)null });

    async Task<Guid> Location() =>
        Id((await host.Act("/operations/create-location", new { code = "L" + Unique(), name = "Branch" }))["locationId"]);

    /// <summary>
    /// Either id may be null, giving a copy without a title or a location.
    /// </summary>
    async Task<Guid> Item(Guid? resource, Guid? location) =>
        Id((await host.Act("/operations/create-item", new { barcode = "B" + Unique(), resourceId = resource, locationId = location }))["itemId"]);

    /// <summary>
    /// The admitted member's id is nested under member in the reply.
    /// </summary>
    async Task<Guid> Member() =>
        Id((await host.Act("/operations/admit-member", new { subjectMemberId = Guid.NewGuid(), displayName = "Ada Reader" }))["member"]!["id"]);

    /// <summary>A title, a location and one copy of the title there.</summary>
    async Task<(Guid Resource, Guid Location, Guid Item)> Copy()
    {
        var resource = Id((await host.Act("/operations/create-resource", new { title = "Title " + Unique(), author = "A. Writer" }))["resourceId"]);
        var location = await Location();
        return (resource, location, await Item(resource, location));
    }
}

/// <summary>
/// One host over a migrated database of its own, started as the host's Program.cs starts: connected as
/// pelveza_app, monitoring and the backup schedule in a temporary folder, and this run's serving
/// certificate (CurrentUser\My) admitted in the machine-trust admission locus, as the ceremony records it.
/// </summary>
public sealed class HostUnderTest : IDisposable
{
    /// <summary>
    /// The database is migrated when the fixture is built, before the host is configured with its
    /// connection string.
    /// </summary>
    readonly ProvisionedDatabase _database = ProvisionedDatabase.Migrated("host");
    /// <summary>
    /// The certificate is issued and admitted before the host starts, and its subject is passed to
    /// the host's settings.
    /// </summary>
    readonly AdmittedCertificate _certificate = new("host");

    public HostUnderTest()
    {
        Folder = Directory.CreateTempSubdirectory("pelveza-host-").FullName;
        // Settings are applied over the host's own configuration; the Loopback startup filter is
        // added through test services.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(web => web
            .UseEnvironment("Development")
            .UseSetting("ConnectionStrings:Authoritative", _database.ConnectionString("pelveza_app"))
            .UseSetting("Monitoring:EvidenceDirectory", Path.Combine(Folder, "evidence"))
            .UseSetting("Monitoring:MaxActiveBytes", "67108864")
            .UseSetting("Monitoring:MaxActiveRecords", "100000")
            .UseSetting("Backup:Directory", Path.Combine(Folder, "schedule"))
            .UseSetting("MachineTrust:Certificate:Subject", _certificate.Subject)
            .UseSetting("MachineTrust:Certificate:Store", "My")
            .UseSetting("MachineTrust:Certificate:Location", "CurrentUser")
            // The test server gives no remote address; a desk's browser on this machine is loopback.
            .ConfigureTestServices(services => services.AddSingleton<IStartupFilter, Loopback>()));
        Client = Factory.CreateClient();
    }

    public static readonly Guid Librarian = Guid.Parse("11111111-1111-1111-1111-111111111111");

    public static readonly Guid Clerk = Guid.Parse("22222222-2222-2222-2222-222222222222");

    public string Folder { get; }

    internal ProvisionedDatabase Database => _database;

    public WebApplicationFactory<Program> Factory { get; }

    public HttpClient Client { get; }

    public async Task<JsonNode?> Get(string route, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await Client.GetAsync(route);
        return await Read(route, response, expected);
    }

    /// <summary>Posts an operation and asserts the outcome it reports (an OperationStatus number is read as its name).</summary>
    public async Task<JsonNode> Act(string route, object body, string outcome = "Accepted")
    {
        var response = (await Post(route, body))!;
        var status = response["status"]!.AsValue();
        // A numeric status is cast to OperationStatus and read by name, so outcomes can be
        // compared as names whichever form the host returns.
        var name = status.TryGetValue<int>(out var number) ? ((OperationStatus)number).ToString() : status.ToString();
        // On a mismatch the message carries the route and the full reply.
        Assert.True(name == outcome, $"{route}: {response.ToJsonString()}");
        return response;
    }

    public async Task<JsonNode?> Post(string route, object? body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await Client.PostAsJsonAsync(route, body);
        return await Read(route, response, expected);
    }

    static async Task<JsonNode?> Read(string route, HttpResponseMessage response, HttpStatusCode expected)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{route}: {(int)response.StatusCode} {text}");
        // An empty body yields null rather than a parse error.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// The client and factory are disposed before the database they connect to, and the certificate
    /// and folder last.
    /// </summary>
    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
        _database.Dispose();
        _certificate.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    sealed class Loopback : IStartupFilter
    {
        /// <summary>
        /// The middleware is added before next(app) runs, so it sits ahead of the host's own
        /// pipeline and every request sees a loopback remote address.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((HttpContext http, RequestDelegate nextMiddleware) =>
            {
                http.Connection.RemoteIpAddress = IPAddress.Loopback;
                return nextMiddleware(http);
            });
            next(app);
        };
    }
}

/// <summary>
/// This run's serving certificate in CurrentUser\My, admitted in the machine-trust admission locus as the
/// ceremony records it; removed with its records on disposal.
/// </summary>
public sealed class AdmittedCertificate : IDisposable
{
    readonly X509Certificate2 _certificate;
    /// <summary>
    /// Twelve hex characters that make the subject, admission and record names unique for this run.
    /// </summary>
    readonly string _id = Guid.NewGuid().ToString("N")[..12];
    readonly string _area;
    /// <summary>
    /// Holds only the directories this instance created, deepest first, so disposal removes
    /// children before their parent.
    /// </summary>
    readonly List<string> _made = [];

    public AdmittedCertificate(string area)
    {
        _area = area;
        Subject = $"CN=pelveza-{area}-{_id}";
        _certificate = MachineTrustTests.Issue(Subject);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }

        // The locus, then its attempts and committed folders are created when absent; each created
        // one is put at the front of _made.
        var locus = MachineTrustAdmissionLocus.DefaultLocus;
        foreach (var directory in new[] { locus, Path.Combine(locus, "attempts"), Path.Combine(locus, "committed") })
        {
            if (!Directory.Exists(directory)) { Directory.CreateDirectory(directory); _made.Insert(0, directory); }
        }
        // An intent and its completion are appended under one admission name, and each record gets
        // its own name so disposal can delete both files.
        var admissions = MachineTrustAdmissionLocus.OpenForAppend(locus, Array.Empty<string>());
        admissions.AppendAdmissionIntent(StoreLocation.CurrentUser, "My", _certificate.Thumbprint,
            ProvenanceCategory.PelvezaCreated, RecordedDisposition.InstallationOwned,
            LineageAssociation.None(), $"{area}-admission-{_id}", $"{area}-i-{_id}");
        admissions.AppendAdmissionCompletion($"{area}-admission-{_id}", $"{area}-c-{_id}");
    }

    public string Subject { get; }

    public void Dispose()
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // The certificate is removed from the store before its object is disposed.
            store.Remove(_certificate);
        }
        _certificate.Dispose();
        foreach (var record in new[] { $"{_area}-i-{_id}", $"{_area}-c-{_id}" })
        {
            // Each record file sits in committed and is named after the record name given at
            // admission.
            File.Delete(Path.Combine(MachineTrustAdmissionLocus.DefaultLocus, "committed", record + ".record"));
        }
        // Where is evaluated as the loop runs, so a parent is checked for emptiness only after its
        // created children were deleted; any directory that still holds entries is left in place.
        foreach (var directory in _made.Where(d => !Directory.EnumerateFileSystemEntries(d).Any())) { Directory.Delete(directory); }
    }
}
