namespace Pelveza.Acquisitions;

/// <param name="Value">The identifier’s underlying value; default is the empty identifier. Prefer <see cref="New"/> when a fresh identity is needed.</param>
public readonly record struct AcquisitionOrderId(Guid Value)
{
    /// <summary>
    /// Draws a fresh random Guid, unlike default, which yields the empty identifier.
    /// </summary>
    public static AcquisitionOrderId New() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString();
}
