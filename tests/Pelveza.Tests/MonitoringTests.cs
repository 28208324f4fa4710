/*
 * Tests the authentication evidence store, EvidenceStewardship, both through the production host
 * and directly over a private temporary directory. The first test signs in and fails twice each as
 * a person and as the custodian, then checks the chained records in the host's active evidence
 * file. It also checks that the monitoring configuration refuses a record cap of zero. The other
 * two build the store with small record caps so it rotates into numbered unit files. They then
 * read records back across a restart and filter them, and after tampering with the files, expect
 * alteration, a missing unit and a torn tail to be reported separately.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authentication;
using Pelveza.Monitoring;
using Pelveza.PrincipalCore;
using Pelveza.ServiceHost;
using Xunit;
using AuthenticationOutcome = Pelveza.Monitoring.AuthenticationOutcome;

namespace Pelveza.Tests;

/// <summary>
/// Joins the provisioned-database collection, so these tests do not run in parallel with the other
/// tests in it.
/// </summary>
[Collection(ProvisionedDatabase.Collection)]
public sealed class MonitoringTests(ProductionHost host) : IClassFixture<ProductionHost>, IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own directory, removed in
    /// Dispose.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "monitoring-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task Each_sign_in_established_or_refused_adds_one_chained_record_to_the_declared_evidence()
    {
        var person = await host.HumanAsync("Di Reader", ProductionHost.Passphrase);
        Assert.Equal(HttpStatusCode.OK, (await host.SignInAsync(person, ProductionHost.Passphrase)).Status);
        // A wrong passphrase is refused with RequiredEvidenceNotSatisfied and no principal, as the
        // tuple below expects.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SignInAsync(person, "wrong horse battery")).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.SystemSignInAsync(host.Custodian, host.CustodianKey)).Status);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A key other than the custodian's own fails the system sign-in in the same way.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SystemSignInAsync(host.Custodian, other)).Status);

        var stewardship = host.Services.GetRequiredService<EvidenceStewardship>();
        // The store that is queried is the same instance registered as the observation sink, so
        // sign-ins land in what Retrieve reads.
        Assert.Same(stewardship, host.Services.GetRequiredService<IRecognisedObservationSink>());
        var all = stewardship.Retrieve(new EvidenceQuery());
        Assert.True(all.IsComplete);
        // The administrator's own sign-in (host setup) comes first, then these four, one line each.
        Assert.Equal(all.Items.Count, File.ReadAllLines(Path.Combine(host.EvidenceDirectory, "active.evidence")).Length);
        // Only the last four records are compared, because the host's setup sign-in precedes them.
        Assert.Equal(
            [(AuthenticationOutcome.Established, person, null), (AuthenticationOutcome.Refused, null, AuthenticationRefusalReason.RequiredEvidenceNotSatisfied),
             (AuthenticationOutcome.Established, host.Custodian, null), (AuthenticationOutcome.Refused, null, AuthenticationRefusalReason.RequiredEvidenceNotSatisfied)],
            all.Items.TakeLast(4).Select(i => (i.Record.Outcome, i.Record.Principal, i.Record.Refusal)));

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Monitoring:EvidenceDirectory"] = _directory,
            ["Monitoring:MaxActiveBytes"] = "67108864",
            ["Monitoring:MaxActiveRecords"] = "0",
        }).Build();
        // MaxActiveRecords of zero is rejected when the posture is registered, not at first write.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddDeclaredMonitoringPosture(configuration));
    }

    [Fact]
    public void The_store_rotates_within_its_capacity_and_reads_back_every_record_it_kept_across_a_restart()
    {
        var principal = new PrincipalId(Guid.NewGuid());
        var start = DateTimeOffset.UtcNow;
        // A 64 KiB byte cap and three records per active file. Seven records end as unit 1
        // (records 1–3), unit 2 (records 4–6) and one record in the active file, which the
        // assertions below check.
        var store = new EvidenceStewardship(_directory, 64 * 1024, maxActiveRecords: 3);
        for (var i = 0; i < 5; i++)
            Assert.Equal(PreservationOutcome.Preserved, store.Record(new AuthenticationObservation(start.AddSeconds(i), AuthenticationOutcome.Established, principal, null)).Outcome);
        // A new instance over the same directory continues the chain where the last one left it.
        store = new EvidenceStewardship(_directory, 64 * 1024, maxActiveRecords: 3);
        // The clock-change record is the sixth and, per the filtered query below, is not an
        // authentication attempt.
        store.Record(new ClockChangeObservation(start.AddSeconds(5), ClockChangeCharacter.ClockRegressed));
        store.Record(new AuthenticationObservation(start.AddSeconds(6), AuthenticationOutcome.Refused, null, AuthenticationRefusalReason.IdentityNotRecognised));

        var all = store.Retrieve(new EvidenceQuery());
        Assert.True(all.IsComplete);
        Assert.Equal(7, all.Items.Count);
        Assert.Equal(2, all.Units.Count);
        // Records still in the active file carry no unit number; rotated ones carry 1 or 2.
        Assert.All(all.Items, i => Assert.True(i.Location.IsActiveUnit ? i.Location.UnitSequenceNumber is null : i.Location.UnitSequenceNumber is 1 or 2));
        Assert.Equal(3, File.ReadAllLines(Path.Combine(_directory, "unit-000001.evidence")).Length);
        Assert.Single(File.ReadAllLines(Path.Combine(_directory, "active.evidence")));

        // Filtering by the Refused outcome within ordinary attempts leaves only the seventh
        // record, even with a limit of five.
        var refusals = store.Retrieve(new EvidenceQuery(Outcome: AuthenticationOutcome.Refused, ScopeMember: EvidenceScopeMember.OrdinaryAuthenticationAttempts, Limit: 5));
        Assert.Equal(AuthenticationRefusalReason.IdentityNotRecognised, Assert.Single(refusals.Items).Record.Refusal);
        // A limit of two over seven records reports that the limit was reached.
        Assert.True(store.Retrieve(new EvidenceQuery(Limit: 2)).LimitReached);
    }

    [Fact]
    public void An_altered_record_a_missing_unit_and_a_torn_tail_are_each_told_apart()
    {
        // With a cap of two, seven records become units 1, 2 and 3 of two records each, plus one
        // record in the active file.
        var store = new EvidenceStewardship(_directory, 64 * 1024, maxActiveRecords: 2);
        for (var i = 0; i < 7; i++)
            store.Record(new AuthenticationObservation(DateTimeOffset.UtcNow, AuthenticationOutcome.Established, new PrincipalId(Guid.NewGuid()), null));
        var unit1 = Path.Combine(_directory, "unit-000001.evidence");
        // Changing an outcome value inside unit 1 makes its first record fail verification.
        File.WriteAllText(unit1, File.ReadAllText(unit1).Replace("\"Outcome\":1", "\"Outcome\":2"));
        // Deleting unit 2 leaves unit 3's first record linking to a record that is no longer
        // there.
        File.Delete(Path.Combine(_directory, "unit-000002.evidence"));
        // An unfinished JSON fragment at the end of the active file is the torn tail.
        File.AppendAllText(Path.Combine(_directory, "active.evidence"), "{\"Id\":");

        var result = store.Retrieve(new EvidenceQuery());
        Assert.False(result.IsComplete);
        Assert.Equal(RecordDetermination.Altered, result.Items[0].Determination);
        // Unit 1 is reported as an unexplained discontinuity, unit 2 as missing, and unit 3's file
        // itself as intact.
        Assert.Equal(new[] { EvidenceUnitDetermination.UnexplainedDiscontinuity, EvidenceUnitDetermination.Missing, EvidenceUnitDetermination.Intact },
            result.Units.Select(u => u.Determination));
        // The break is reported on unit 3's records even though its file is intact.
        Assert.Equal(RecordDetermination.LinkBroken, result.Items.First(i => i.Location.UnitSequenceNumber == 3).Determination);
        Assert.Equal(ContinuityDetermination.Unexplained, result.Items[^1].Continuity);
        Assert.True(result.HasTruncatedTail);
    }
}
