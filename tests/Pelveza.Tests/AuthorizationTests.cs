using System.Reflection;
using Pelveza.Acquisitions;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Circulation;
using Pelveza.Contracts;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.Orchestration;
using Pelveza.Persistence;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;
using Xunit;

namespace Pelveza.Tests;

public class AuthorizationTests
{
    /// <summary>
    /// Renew stands for any act a standing assignment can carry. Recover is the constitutive act.
    /// </summary>
    private static readonly OperationName Renew = new("Loans.Renew");
    private static readonly OperationName Recover = ConstitutiveActs.RecoverInstitutionalAdministration;

    [Fact]
    public void An_act_is_allowed_only_where_a_standing_assignment_holds_it()
    {
        var ada = Fakes.Person();
        var bob = Fakes.Person();
        // ada's assignment has no scope, so it holds unscoped and in every scope. bob's holds only
        // in Branch-A.
        var policy = Fakes.Policy(null, new StandingAssignment(ada.Id, Renew, null), new StandingAssignment(bob.Id, Renew, "Branch-A"));

        Assert.True(policy.Authorize(ada, Renew).Allowed);
        Assert.True(policy.Authorize(ada, Renew, "Branch-B").Allowed);
        Assert.True(policy.Authorize(bob, Renew, "Branch-A").Allowed);
        Assert.False(policy.Authorize(bob, Renew, "Branch-B").Allowed);
        // A scoped assignment does not answer a request made without a scope.
        Assert.False(policy.Authorize(bob, Renew).Allowed);
        var refused = policy.Authorize(ada, new OperationName("Loans.Return"));
        Assert.False(refused.Allowed);
        Assert.NotNull(refused.Reason);
    }

    [Fact]
    public void A_suspended_or_retired_principal_holds_nothing()
    {
        foreach (var recognition in new[] { PrincipalRecognition.Suspended, PrincipalRecognition.Retired })
        {
            var ada = Fakes.Person(recognition);
            // ada is both the constitutive holder and assigned Renew, so the refusals below come
            // from recognition alone.
            var policy = Fakes.Policy(ada.Id, new StandingAssignment(ada.Id, Renew, null));
            Assert.False(policy.Authorize(ada, Renew).Allowed);
            Assert.False(policy.Authorize(ada, Recover).Allowed);
        }
    }

    [Fact]
    public void Only_the_constitutive_holder_holds_the_constitutive_act_and_it_holds_nothing_else_by_it()
    {
        var recovery = Fakes.Person(category: PrincipalCategory.System);
        var ada = Fakes.Person();
        // Fakes.Constitution answers true for its holder whatever the act. The refusal of Renew
        // therefore comes from ConstitutiveAuthority's own rule.
        var policy = Fakes.Policy(recovery.Id, new StandingAssignment(ada.Id, Recover, null));

        Assert.True(policy.Authorize(recovery, Recover).Allowed);
        Assert.False(policy.Authorize(recovery, Renew).Allowed);
        // A standing assignment never carries a constitutive act.
        Assert.False(policy.Authorize(ada, Recover).Allowed);
    }

    [Fact]
    public async Task Recovery_is_open_only_to_the_constitutive_holder_and_grants_a_new_human_authority_to_assign()
    {
        var recovery = Fakes.Person(category: PrincipalCategory.System);
        var admin = Fakes.Person();
        var store = new Fakes.Store();
        var orchestrator = new RecoveryOrchestrator(new Fakes.Directory(recovery, admin),
            Fakes.Policy(recovery.Id, new StandingAssignment(admin.Id, AuthorizationPolicyActs.Assign, null)), store.Port, new SystemClock());
        var request = new RecoverInstitutionalAdministrationRequest(Guid.NewGuid(), "Recovered Administrator");

        // admin holds Assign, but recovery still answers Unauthorized to admin and records
        // nothing.
        Assert.Equal("Unauthorized", (await orchestrator.RecoverInstitutionalAdministrationAsync(Fakes.Actor(admin.Id), request)).Status);
        Assert.Empty(store.Accepted);

        // The same request is accepted from the constitutive holder.
        Assert.Equal("Accepted", (await orchestrator.RecoverInstitutionalAdministrationAsync(Fakes.Actor(recovery.Id), request)).Status);
        var effects = Assert.Single(store.Accepted).StateEffects;
        // The order matters: the new Human principal is established first, then given Assign with
        // no scope.
        Assert.Equal(PrincipalCategory.Human, Assert.IsType<EstablishPrincipalEffect>(effects[0]).Principal.Category);
        Assert.Equal(new AssignStandingAuthorityEffect(request.RecoveredPrincipalId, AuthorizationPolicyActs.Assign.Value, null), effects[1]);
    }

    [Fact]
    public async Task Standing_authority_is_never_assigned_to_the_constitutive_recovery_principal()
    {
        var recovery = Fakes.Person(category: PrincipalCategory.System);
        var admin = Fakes.Person();
        var store = new Fakes.Store();
        var orchestrator = new AuthorizationPolicyAdministrationOrchestrator(new Fakes.Directory(recovery, admin),
            Fakes.Policy(recovery.Id, new StandingAssignment(admin.Id, AuthorizationPolicyActs.Assign, null)),
            Fake<IProtectedActCatalog>.With(("Contains", _ => true)), Fake<IStandingAssignmentRegistry>.With(),
            new Fakes.Constitution(recovery.Id), store.Port, new SystemClock());

        // Assigning to the constitutive holder is Invalid, not Unauthorized: the actor holds
        // Assign, and the target is what is refused.
        var refused = await orchestrator.AssignStandingAuthorityAsync(Fakes.Actor(admin.Id),
            new AssignStandingAuthorityRequest(recovery.Id.Value, Renew.Value, null));
        Assert.Equal("Invalid", refused.Status);
        Assert.Empty(store.Accepted);

        var assigned = await orchestrator.AssignStandingAuthorityAsync(Fakes.Actor(admin.Id),
            new AssignStandingAuthorityRequest(admin.Id.Value, Renew.Value, "Branch-A"));
        Assert.Equal("Accepted", assigned.Status);
        Assert.Equal(new AssignStandingAuthorityEffect(admin.Id.Value, Renew.Value, "Branch-A"),
            Assert.Single(Assert.Single(store.Accepted).StateEffects));
    }

    [Fact]
    public async Task A_loan_is_refused_to_a_member_with_an_outstanding_charge()
    {
        var librarian = Fakes.Person();
        var member = Member.Admit(MemberId.New(), "Reader").Value;
        var store = new Fakes.Store();
        // Stores given no answers throw NotSupportedException if called. Only the member, loan and
        // charge answers feed this refusal.
        var orchestrator = new CirculationOrchestrator(new Fakes.Directory(librarian),
            Fakes.Policy(null, new StandingAssignment(librarian.Id, CirculationActs.IssueLoan, null)), store.Port,
            Fake<IMemberStore>.With(("GetAsync", _ => member)),
            Fake<ILoanStore>.With(("IsOnLoanAsync", _ => false)),
            Fake<IReservationStore>.With(), Fake<IHoldStore>.With(),
            Fake<IChargeStore>.With(("HasOutstandingAsync", _ => true)),
            Fake<Pelveza.ReconstitutionAccountability.IReconstitutionBoundaryStore>.With(),
            Fake<Pelveza.InstitutionalConfiguration.IInstitutionalConfigurationStore>.With(), new SystemClock());

        var response = await orchestrator.IssueLoanAsync(Fakes.Actor(librarian.Id),
            new IssueLoanRequest(Guid.NewGuid(), member.Id.Value, Guid.NewGuid(), DateTimeOffset.UtcNow.AddDays(14)));

        Assert.Equal("Invalid", response.Status);
        Assert.Equal(ChargeErrors.OutstandingChargeBlocksAct.Message, response.Reason);
        Assert.Empty(store.Accepted);
    }

    [Fact]
    public async Task An_order_is_placed_only_with_authority_and_received_with_its_items_as_one_outcome()
    {
        var clerk = Fakes.Person();
        var stranger = Fakes.Person();
        // The order asks for 3 copies.
        var order = AcquisitionOrder.Place("PO-7", "Supplier", ResourceId.New(), 3).Value;
        var store = new Fakes.Store();
        var orchestrator = new AcquisitionOrchestrator(new Fakes.Directory(clerk, stranger),
            Fakes.Policy(null, new StandingAssignment(clerk.Id, AcquisitionActs.Place, null), new StandingAssignment(clerk.Id, AcquisitionActs.Receive, null)),
            Fake<IAcquisitionOrderStore>.With(("GetAsync", _ => order)), store.Port,
            Fake<Pelveza.ReconstitutionAccountability.IReconstitutionBoundaryStore>.With(), new SystemClock());

        var refused = await orchestrator.PlaceOrderAsync(Fakes.Actor(stranger.Id),
            new PlaceAcquisitionOrderRequest("PO-8", "Supplier", Guid.NewGuid(), 1));
        Assert.Equal(OperationStatus.Unauthorized, refused.Status);
        Assert.Empty(store.Accepted);

        var received = await orchestrator.ReceiveAsync(Fakes.Actor(clerk.Id),
            new ReceiveAcquisitionRequest(order.Id.Value, ["B-1", "B-2"], null, order.Version.Value));
        Assert.Equal(OperationStatus.Accepted, received.Status);
        var effects = Assert.Single(store.Accepted).StateEffects;
        // The order update comes first, then one CreateItemEffect per barcode, in barcode order.
        var update = Assert.IsType<UpdateAcquisitionOrderEffect>(effects[0]);
        Assert.Equal((AcquisitionOrderStatus.PartiallyReceived, 2), (update.Order.Status, update.Order.QuantityReceived));
        Assert.Equal(["B-1", "B-2"], effects.OfType<CreateItemEffect>().Select(e => e.Item.Barcode));
        Assert.All(effects.OfType<CreateItemEffect>(), e => Assert.Equal((ResourceId?)order.ResourceId, e.Item.ResourceId));

        // From here the store refuses. Fakes.Store records nothing, and the guard failure must
        // come back as DuplicateBarcode.
        store.Answer = AcceptanceResult.GuardFailed(GuardFailureKind.DuplicateIdentity, "barcode taken");
        var duplicate = await orchestrator.ReceiveAsync(Fakes.Actor(clerk.Id),
            new ReceiveAcquisitionRequest(order.Id.Value, ["B-1"], null, order.Version.Value));
        Assert.Equal(AcquisitionOperationResponse.DuplicateBarcode(), duplicate);
    }
}

/// <summary>In-memory stand-ins for the ports the orchestrators and authorities read.</summary>
internal static class Fakes
{
    /// <summary>
    /// Each call gives a fresh Id; the display name is the same for everyone.
    /// </summary>
    public static Principal Person(PrincipalRecognition recognition = PrincipalRecognition.Active,
        PrincipalCategory category = PrincipalCategory.Human)
        => new(PrincipalId.New(), category, "Someone", recognition);

    /// <summary>The host's authorization: standing assignments first, then the constitutive authority.</summary>
    public static PolicyAuthorizationService Policy(PrincipalId? constitutive, params StandingAssignment[] assignments)
        => new([new StandingAssignmentAuthority(new Assignments(assignments)), new ConstitutiveAuthority(new Constitution(constitutive))]);

    /// <summary>
    /// The actor is Active and valid for one hour from now.
    /// </summary>
    public static EstablishedActor Actor(PrincipalId id) => new AuthenticatedPrincipalContext(id,
        InitialProductionPosture.Composition, new EstablishmentConditions(DateTimeOffset.UtcNow, PrincipalRecognition.Active),
        new ValidityBoundary(DateTimeOffset.UtcNow.AddHours(1))).Actor;

    public sealed class Directory(params Principal[] principals) : IPrincipalDirectory
    {
        /// <summary>
        /// An unknown Id resolves to null.
        /// </summary>
        public Principal? Resolve(PrincipalId id) => principals.FirstOrDefault(p => p.Id == id);
    }

    public sealed class Assignments(StandingAssignment[] all) : IStandingAuthoritySource
    {
        public IReadOnlyList<StandingAssignment> For(PrincipalId principal) => all.Where(a => a.Principal == principal).ToList();
    }

    /// <summary>Answers for the holder whatever the act, so the authority's own rule is what limits it.</summary>
    public sealed class Constitution(PrincipalId? holder) : IConstitutiveAuthoritySource
    {
        public bool HoldsConstitutively(PrincipalId principal, OperationName act) => principal == holder;
    }

    /// <summary>Records each accepted outcome; answers <see cref="Answer"/>.</summary>
    public sealed class Store
    {
        public List<DurableOutcome> Accepted { get; } = [];
        public AcceptanceResult Answer { get; set; } = AcceptanceResult.Accepted();
        public IAuthoritativeStore Port { get; }

        /// <summary>
        /// An outcome is recorded only while Answer is Accepted, but Answer is returned either way.
        /// </summary>
        public Store() => Port = Fake<IAuthoritativeStore>.With(("AcceptAsync", a =>
        {
            if (Answer.Status == AcceptanceStatus.Accepted) Accepted.Add((DurableOutcome)a[0]!);
            return Answer;
        }));
    }
}

/// <summary>Answers the named members of <typeparamref name="T"/>; any other member throws.</summary>
public class Fake<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[], object?>> _answers = [];

    /// <summary>
    /// Answers are keyed by member name only, so overloads share one answer. A name given twice
    /// makes ToDictionary throw.
    /// </summary>
    public static T With(params (string Member, Func<object?[], object?> Answer)[] answers)
    {
        // Create returns T, so the cast to the proxy type goes through object.
        var fake = DispatchProxy.Create<T, Fake<T>>();
        ((Fake<T>)(object)fake)._answers = answers.ToDictionary(a => a.Member, a => a.Answer);
        return fake;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Any member without an answer throws NotSupportedException naming it.
        if (!_answers.TryGetValue(method!.Name, out var answer)) throw new NotSupportedException(method.Name);
        var value = answer(args ?? []);
        var type = method.ReturnType;
        // Only Task<T> returns are wrapped with Task.FromResult, so async members can be answered
        // with plain values. Any other return type gets the answer as given.
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
            ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [value])
            : value;
    }
}
