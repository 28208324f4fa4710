namespace Pelveza.InstallationContinuation;

/// <summary>The closed whole-result findings of R8 required-set derivation.</summary>
public enum AdoptionSetFinding
{
    /// <summary>A complete chain-answered observation; the required set is reported.</summary>
    Derived,

    /// <summary>The container record family was not complete-observable: no confident
    /// declaration (unknown membership, unknown completeness, omission). Adoption refuses.</summary>
    ContainerUnobservable,

    /// <summary>A container's child-record family was not complete-observable or names no child
    /// entry. Adoption refuses entire-dependency, and the declared child entries are listed so
    /// the operator can see what could not be established.</summary>
    ChildrenUnestablished,

    /// <summary>The chain observation reports a violation (self-reference, a fork): the direct
    /// evidence scan cannot answer under such conditions.</summary>
    HistoryViolations,

    /// <summary>An otherwise-observed entry is adopted into a different binding — evidence of an
    /// inconsistent acquisition, not of a clean different history.</summary>
    AdoptedIntoAnotherBinding,
}
