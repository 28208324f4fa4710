using System;

namespace Pelveza.Authentication;

// Establishes a shipped recovery posture's evidence composition from provisioned verifier
// material, and refuses when the deployment has not provisioned it.
//
// The institution-custodied member is a DER verification key; the deployment-resident
// member is an Argon2id verifier wrapped by the deployment-resident adapter.
public static class RecoveryPostureProvisioning
{
    /// <summary>
    /// Both members must be present: an empty key or a null verifier refuses before any composition
    /// is built, and the composition uses the default restore-and-declare set.
    /// </summary>
    public static RecoveryPostureProvisioningOutcome TryProvisionRestoreAndDeclare(
        ReadOnlyMemory<byte> institutionCustodiedPublicKey,
        Argon2RecoveryVerifier deploymentResidentVerifier)
    {
        if (institutionCustodiedPublicKey.IsEmpty)
            return RecoveryPostureProvisioningOutcome.Of(
                "The institution-custodied recovery verifier is not provisioned.", composition: null);
        if (deploymentResidentVerifier is null)
            return RecoveryPostureProvisioningOutcome.Of(
                "The deployment-resident recovery verifier is not provisioned.", composition: null);

        EcdsaInstitutionCustodiedVerifier custodied;
        // Key material the verifier's constructor rejects with ArgumentException becomes a
        // refusal; other exceptions propagate to the caller.
        try { custodied = new EcdsaInstitutionCustodiedVerifier(institutionCustodiedPublicKey.Span); }
        catch (ArgumentException) { return RecoveryPostureProvisioningOutcome.Of(
            "The institution-custodied recovery verifier material is not usable.", composition: null); }

        return RecoveryPostureProvisioningOutcome.Of(null, new RecoveryEvidenceComposition(
        [
            custodied,
            new Argon2DeploymentResidentVerifier(deploymentResidentVerifier)
        ]));
    }

    // The declared access-loss recovery: the institution's verification key, and the
    // institution-custodied knowledge verifier wrapped under the deployment-resident adapter.
    public static RecoveryPostureProvisioningOutcome TryProvisionAccessLoss(
        ReadOnlyMemory<byte> institutionCustodiedPublicKey,
        Argon2RecoveryVerifier institutionCustodiedKnowledgeVerifier)
    {
        // Same checks as restore-and-declare; only the knowledge verifier handed to the
        // deployment-resident adapter differs.
        if (institutionCustodiedPublicKey.IsEmpty)
            return RecoveryPostureProvisioningOutcome.Of(
                "The institution-custodied recovery verifier is not provisioned.", composition: null);
        // The Argon2id handle is taken, since the deployment-resident adapter wraps that family.
        if (institutionCustodiedKnowledgeVerifier is null)
            return RecoveryPostureProvisioningOutcome.Of(
                "The institution-custodied knowledge verifier is not provisioned.", composition: null);

        EcdsaInstitutionCustodiedVerifier custodied;
        try { custodied = new EcdsaInstitutionCustodiedVerifier(institutionCustodiedPublicKey.Span); }
        catch (ArgumentException) { return RecoveryPostureProvisioningOutcome.Of(
            "The institution-custodied recovery verifier material is not usable.", composition: null); }

        return RecoveryPostureProvisioningOutcome.Of(null, new RecoveryEvidenceComposition(
        [
            custodied,
            new Argon2DeploymentResidentVerifier(institutionCustodiedKnowledgeVerifier)
        ]));
    }
}

public sealed record RecoveryPostureProvisioningOutcome(RecoveryEvidenceComposition? Composition, string? Refusal)
{
    private static RecoveryPostureProvisioningOutcome Refused(string reason) => new(null, reason);
    private static RecoveryPostureProvisioningOutcome Provisioned(RecoveryEvidenceComposition composition) => new(composition, null);

    /// <summary>
    /// A non-null refusal wins and the composition is dropped; with a null refusal the composition
    /// is assumed non-null.
    /// </summary>
    internal static RecoveryPostureProvisioningOutcome Of(string? refusal, RecoveryEvidenceComposition? composition)
        => refusal is not null ? Refused(refusal) : Provisioned(composition!);
}
