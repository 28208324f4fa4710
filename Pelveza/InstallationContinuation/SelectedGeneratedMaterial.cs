namespace Pelveza.InstallationContinuation;

using System.Security.Cryptography.X509Certificates;
using Pelveza.InstallationModel;

/// <summary>
/// The generated material a trust selector resolved to: the selector's outcome and form, how
/// many candidates matched, and the selected candidate's store position and titles.
/// </summary>
public sealed record SelectedGeneratedMaterial(
    ObservationOutcome SelectorOutcome,
    TrustSelectorForm SelectorForm,
    int MatchedCandidateCount,
    StoreLocation Location,
    string StoreName,
    string? Thumbprint,
    bool CandidatePresent,
    string? SubjectDistinguishedName,
    string? IssuerDistinguishedName);
