/*
 * Declares a lookup for a principal's optional cutoff time, a check on whether a principal's
 * context established at a given time may still be used, and the reasons reevaluation refuses.
 */
using Pelveza.Kernel;
using Pelveza.PrincipalCore;
using System;

namespace Pelveza.Authentication;

public interface ICredentialContinuationSource
{
    DateTimeOffset? CutoffFor(PrincipalId principal);
}

public interface IContextTerminationSource
{
    bool RefusesContinuedUse(PrincipalId principal, DateTimeOffset establishedAt);
}

public enum ReevaluationRefusal
{
    NoContextPresented = 0,
    ContextNotAuthentic,
    OutsideValidityBoundary,
    PredicateNoLongerSatisfied,
    EstablishmentConditionsNoLongerHold,
    ContextTerminated,
}
