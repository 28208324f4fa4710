namespace Pelveza.InstitutionalConfiguration;

/// <summary>Where an institution's rules came from.</summary>
public enum ConfigurationSource
{
    /// <summary>Nothing was recorded, and these are the rules the product finds.</summary>
    InitialDefault = 1,

    /// <summary>A librarian said these were the rules — and said so on the record.</summary>
    Configured = 2,
}
