/*
 * Carries a presented passphrase string as evidence fixed to the Knowledge class.
 */
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

public sealed record PassphrasePresentedEvidence(string Material)
    : PresentedEvidence(EvidenceClass.Knowledge);
