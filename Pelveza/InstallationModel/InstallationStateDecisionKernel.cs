namespace Pelveza.InstallationModel;

/// <summary>
/// One public surface over the transaction kernel: ISM R10's
/// "no dispersed legitimacy rule" obligation, satisfied structurally
/// rather than by convention. Every consumer needing disposition,
/// ownership determination, or Object 1 validation assertion
/// classification calls through here; the per-function types remain
/// the implementation, this is the front door.
/// </summary>
public static class InstallationStateDecisionKernel
{
    /// <summary>
    /// Whether an artifact is owned by an installation (M5 section 3.0; M3 C3.2/R3).
    /// Inspection-only — it authorizes nothing; the mutation and disposition gates consume it.
    /// </summary>
    public static bool IsOwned(ProvenanceEntry provenance) => Ownership.IsOwned(provenance);

    /// <summary>
    /// ISM P3 / W11 disposition decision, through the one front door. Ownership determination is
    /// INPUT to this function — it is exposed via <see cref="IsOwned"/> above for inspection.
    /// </summary>
    public static TransitionDisposition MayDispose(ObservedArtifact artifact, ProvenanceEntry provenance, bool conflictingProvenance = false, bool evidencePreserved = true, bool ceremonyUninstallProtected = false, bool anythingJustifiedStillPreserved = false)
        => DispositionAuthority.MayDispose(artifact, provenance, conflictingProvenance, evidencePreserved, ceremonyUninstallProtected, anythingJustifiedStillPreserved, false);

    /// <summary>
    /// Mutation authorization (R5 section 4): whether the given agent may mutate the given
    /// installation object.
    /// </summary>
    public static TransitionDisposition MayMutate(InstallationObjectId objectId, ChangeAgent agent)
        => MutationAuthority.MayMutate(objectId, agent);

    /// <summary>MIR R12's binding determination: whether the actor tier may perform an institutional act.</summary>
    public static TransitionDisposition MayPerformInstitutionalAct(ActorTier tier) => EstablishmentAuthority.MayPerformInstitutionalAct(tier);

    /// <summary>
    /// ISM R4-OB-4 endpoint classifier: the finding comes from values already ingested, never from a query
    /// against an endpoint that reported it. Endpoint values are those ingested on a prior successful attempt;
    /// the checkpoint is the recorded intent.
    /// </summary>
    public static InterruptionFinding ClassifyEndpointInterruption(string bindValue, IReadOnlyList<string> reachabilityValues, TransitionCheckpoint checkpoint)
        => EndpointBoundary.Classify(bindValue, reachabilityValues, checkpoint);

    /// <summary>
    /// The decide step's admission for a proposed endpoint resolution, per EHS R7.
    /// </summary>
    public static TransitionDisposition DecideEndpointResolution(InterruptionFinding finding, ProposedResolution proposal)
        => EndpointBoundary.Decide(finding, proposal);

    /// <summary>
    /// ISM R4-OB-4 database endpoint intersection: whether an observed candidate database may be adopted.
    /// </summary>
    public static TransitionDisposition DecideDatabaseAdoption(string object1Value, string observedCandidateDatabase, TransitionCheckpoint checkpoint)
        => DatabaseCoordinateBoundary.DecideAdoption(object1Value, observedCandidateDatabase, checkpoint);

    /// <summary>
    /// ISM R22: one coordinated state transition per installation at a time, regardless of how many hosts or
    /// agents attempt it.
    /// </summary>
    public static TransitionDisposition MayBeginTransition(int coordinatedTransitionsInFlight) => TransitionConcurrency.MayBegin(coordinatedTransitionsInFlight);

    /// <summary>
    /// Ceremony resume classification (M3 C4): the stage value is the derived resume point, and a committed
    /// institutional act is resumed, never repeated (M5 B1 plus M5 R2).
    /// </summary>
    public static TransitionDisposition ClassifyCeremonyResume(CeremonyStage stage) => CeremonyRules.ClassifyResume(stage);

    /// <summary>
    /// ISM R1: the lost ceremony record's disposition. After relinquishment, enrollment's observable presence
    /// yields Resumable, because the commit is a durable fact that can be observed present; otherwise recovery.
    /// </summary>
    public static TransitionDisposition ClassifyCeremonyRecordLoss(bool custodyWasRelinquished, bool institutionalEnrollmentEstablished, bool operatorAssertsKnowledge = false, bool candidateKeyMaterialObserved = false)
        => CeremonyRules.ClassifyCeremonyRecordLoss(custodyWasRelinquished, institutionalEnrollmentEstablished, operatorAssertsKnowledge, candidateKeyMaterialObserved);

    /// <summary>
    /// M3 D2c/D14: Object 1 disposition under an external empirical database-driver validation assertion.
    /// </summary>
    public static TransitionDisposition AssertObject1EmpiricalValidation(object? anyObservation = null)
        => Object1AuthorityTransition.AssertEmpiricalValidation(anyObservation);
}
