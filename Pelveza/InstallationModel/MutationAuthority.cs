using System.Diagnostics.CodeAnalysis;

namespace Pelveza.InstallationModel;

/// <summary>
/// The per-object mutation-authority table: which agent may change which
/// coordinate. This answers the ownership question no amount of code location
/// answers (Invariant 4.4).
///
/// <para>The table is closed by the agent alphabet (M4, amended to five):
/// only the five named agents may attempt mutation, and each may do so only
/// on the objects the frozen rules grant it. An agent the alphabet does not
/// name — a planner, a daemon, a recovery worker, an updater — is answered
/// <see cref="TransitionDisposition.Refused"/>, which
/// is the same as answering <c>page</c>: an agent absent from the alphabet
/// must not be remembered as harmless (M4 refusal 4). Unlike actors there is
/// no envelope label here — every agent is a closed actor class — so no
/// label can cross the boundary unanswered.</para>
/// </summary>
public static class MutationAuthority
{
    /// <summary>
    /// Decides one object-and-agent pair and answers with a disposition rather than an exception.
    /// Every pair not granted below ends in a refusal. A newly added agent or object gets no
    /// authority until a permitting arm names it. The database coordinate is decided in three
    /// places: the guard above permits three agents, the Discovery arm refuses with its own
    /// reasons, and the final discard refuses every other agent.
    /// </summary>
    public static TransitionDisposition MayMutate(
        [NotNull] InstallationObjectId objectId,
        [NotNull] ChangeAgent agent)
    {
        // The legitimate supported repair coordinate (M3 R12.1: "Rehost
        // remains a last-resort supported repair, never an invisible side
        // effect"): setup establishes the coordinate and supported repair
        // may change it — a failed rebind leaves the engine reachable and
        // the name incoherent, and its repair repoints the coordinate.
        if (objectId == InstallationObjectId.DatabaseCoordinates
            && (agent == ChangeAgent.ElevatedSetup
                || agent == ChangeAgent.TrustTransitionMachinery
                || agent == ChangeAgent.RecoveryOperation))
        {
            // This must stay ahead of the switch. The switch has no permitting arm for the
            // database coordinate, so moving these three agents into it without adding one would
            // send them to the final discard. That discard refuses them and cites M4_A_P2 instead
            // of M3_R12_1.
            return TransitionDisposition.Permitted(
                "The coordinate has a legitimate supported repair path, and "
                + "recovery repoints it as an explicit installation operation.",
                RuleId.M3_R12_1);
        }

        // Arms are tried top to bottom. For each object, the arms that name particular agents come
        // before that object's wildcard arm. Moving a wildcard above them makes the later arms
        // unreachable, and the compiler rejects that as a pattern already handled. Trust material
        // and the selector share their permitting arms but have separate refusal arms, so each
        // refusal carries its own reason while both cite W1_OB_09. The final discard catches what
        // no arm names: the database coordinate for any agent besides Discovery and the three
        // admitted above, and any object missing from this list.
        return (objectId, agent) switch
        {
            // M3 R12.1: the coordinate may never be changed by automatic
            // discovery, healing, a planner, a daemon, recovery, or any other
            // background agent. A habit built on it is a second source of
            // truth for infrastructure identity (M4 refusal 1).
            (InstallationObjectId.DatabaseCoordinates, ChangeAgent.Discovery) =>
                TransitionDisposition.Refused(
                    "No discovery of databases, schema validity, successful "
                    + "connection, or presence of a binding record may silently "
                    + "rewrite the coordinate.",
                    RuleId.M3_R12_1, RuleId.PG_S3_RC_8),

            // The ceremony record (M3 R10 / R-RC-1) is written by the
            // ceremony state machine and by no other machinery: a runtime
            // must not advance it opportunistically off a durable marker
            // (M4 refusal 5).
            (InstallationObjectId.CeremonyRecord, ChangeAgent.CeremonyStateMachine) =>
                TransitionDisposition.Permitted(
                    "The ceremony record is written only by the frozen ceremony "
                    + "state machine.",
                    RuleId.M3_RC_1),

            (InstallationObjectId.CeremonyRecord, _) =>
                TransitionDisposition.Refused(
                    "Deliberately changing ceremony state requires stepping "
                    + "outside supported product operation; it must not look "
                    + "like configuration maintenance.",
                    RuleId.M3_RC_1),

            // Trust material rotates only as the consequence of a ruled
            // lifecycle acceptance, through the machinery that owns the
            // transition (M3 R03.2; M4 refusal 4).
            (InstallationObjectId.TrustMaterial or InstallationObjectId.CertificateSelector, ChangeAgent.TrustTransitionMachinery) =>
                TransitionDisposition.Permitted(
                    "Trust material and its selector change only through the "
                    + "trust-transition machinery.",
                    RuleId.W1_OB_09),

            (InstallationObjectId.TrustMaterial or InstallationObjectId.CertificateSelector, ChangeAgent.ElevatedSetup) =>
                TransitionDisposition.Permitted(
                    "Setup establishes the initial trust representation and selector.",
                    RuleId.W1_OB_09),

            (InstallationObjectId.TrustMaterial, _) =>
                TransitionDisposition.Refused(
                    "Trust material rotates only for a ruled lifecycle reason, "
                    + "through the machinery that owns the transition.",
                    RuleId.W1_OB_09),

            // M4 refusal 4: automatic rotation while the old client holds an
            // open session to the old materials leaves the new client with no
            // trust path at all.
            (InstallationObjectId.CertificateSelector, _) =>
                TransitionDisposition.Refused(
                    "An out-of-band selector edit is silent rotation of the "
                    + "trust relationship.",
                    RuleId.W1_OB_09),

            // The evidence coordinate is NOT casually editable (M4 refusal
            // area 2.2; OB-05): it is the exclusive-writer locus and its
            // movement is an installation operation.
            (InstallationObjectId.EvidenceStoreCoordinate, ChangeAgent.ElevatedSetup or ChangeAgent.InstallationLifecycle) =>
                TransitionDisposition.Permitted(
                    "Changing the evidence coordinate is an explicit installation "
                    + "operation, because it moves the Case-1 writer-lease locus.",
                    RuleId.M3_R21_1),

            (InstallationObjectId.EvidenceStoreCoordinate, _) =>
                TransitionDisposition.Refused(
                    "The evidence coordinate is not casually editable: it is the "
                    + "exclusive-writer locus.",
                    RuleId.M3_R21_1, RuleId.W1_OB_05),

            // M4 refusal 5: a history written by a silent actor without its
            // corresponding action is disallowed, and the log is append-only.
            (InstallationObjectId.ProvenanceRecord, ChangeAgent.ElevatedSetup or ChangeAgent.TrustTransitionMachinery or ChangeAgent.InstallationLifecycle) =>
                TransitionDisposition.Permitted(
                    "Provenance is appended by the acts it records, intent-first.",
                    RuleId.M5_R4),

            (InstallationObjectId.ProvenanceRecord, _) =>
                TransitionDisposition.Refused(
                    "Provenance entries are appended by installation acts and "
                    + "never rewritten.",
                    RuleId.M5_R4),

            // M3 R20.1: reachability state has an owner — it is never "picked
            // up by whatever code" and never user-writable.
            (InstallationObjectId.ReachabilityCoordinate, ChangeAgent.ElevatedSetup or ChangeAgent.InstallationLifecycle) =>
                TransitionDisposition.Permitted(
                    "Reachability state is provisioned and changed by installation "
                    + "lifecycle authority.",
                    RuleId.M3_R20_1),

            (InstallationObjectId.ReachabilityCoordinate, _) =>
                TransitionDisposition.Refused(
                    "Reachability is not user-writable — otherwise every user can "
                    + "redirect their client — and no other component holds "
                    + "authority over it.",
                    RuleId.M3_R20_1),

            // M3 R13.1: a checkpoint "must not look like ordinary available
            // service state while [the transition] is in flight". Its lifecycle
            // is that of the transition, nothing else.
            (InstallationObjectId.TransactionCheckpoint, ChangeAgent.ElevatedSetup or ChangeAgent.InstallationLifecycle or ChangeAgent.RecoveryOperation) =>
                TransitionDisposition.Permitted(
                    "A checkpoint is created by the coordinated transition it "
                    + "protects and retired when it ends.",
                    RuleId.M3_R13_1),

            (InstallationObjectId.TransactionCheckpoint, _) =>
                TransitionDisposition.Refused(
                    "Checkpoints belong to transitions, not to operators or "
                    + "runtimes.",
                    RuleId.M3_R13_1),

            // The bind coordinate changes only through setup or supported
            // repair — never by an ordinary write.
            (InstallationObjectId.BindCoordinate, ChangeAgent.ElevatedSetup or ChangeAgent.TrustTransitionMachinery or ChangeAgent.InstallationLifecycle) =>
                TransitionDisposition.Permitted(
                    "Setup establishes the bind coordinate; supported repair may "
                    + "change it — a port change is ordinary, a host-name change "
                    + "drags in a trust transition.",
                    RuleId.M4_C_F1),

            (InstallationObjectId.BindCoordinate, _) =>
                TransitionDisposition.Refused(
                    "The bind coordinate changes only through setup or "
                    + "supported repair.",
                    RuleId.M4_C_F1),

            // M4 refusal 1 / 4.3: an agent the alphabet does not name is
            // refused. It is not a vacuous check — the agent is a member of
            // the named set.
            _ => TransitionDisposition.Refused(
                     "No frozen rule grants this agent mutation authority over "
                     + "this object.",
                     RuleId.M4_A_P2),
        };
    }
}
