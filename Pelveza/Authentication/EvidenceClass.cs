/*
 * Lists the kinds of evidence an authentication can rest on; Knowledge is the zero default.
 */
namespace Pelveza.Authentication;

public enum EvidenceClass
{
    Knowledge = 0,
    Possession,
    Inherence,
    SystemProving,
    RecoveryProving
}
