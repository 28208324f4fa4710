using Pelveza.Establishment.Contract;








namespace Pelveza.Establishment;

// The three outcomes that must not be confused are carried as three distinct
// values rather than encoded in the detail string.
//
//   attempted, succeeded   — ran and worked
//   attempted, refused     — ran and reported failure or impediment
//   !attempted             — not performed at all (capability not installed)

/// <summary>
/// What a single capability reports back about one attempt at its act.
/// </summary>
public sealed record CapabilityResult(bool Attempted, bool Succeeded, string Detail)
{
    /// <summary>
    /// Each factory fixes one of the three outcomes, so callers never build a contradictory pair
    /// such as not attempted yet succeeded.
    /// </summary>
    public static CapabilityResult Ran(string detail) => new(true, true, detail);
    public static CapabilityResult Failed(string detail) => new(true, false, detail);
    /// <summary>
    /// Succeeded is false here only because nothing ran; the coordinator reads Attempted first and
    /// reports this as unavailable, not refused.
    /// </summary>
    public static CapabilityResult NotInstalled(string detail) => new(false, false, detail);
}
