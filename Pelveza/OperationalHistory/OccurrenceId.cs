/*
 * Typed Guid wrapper; New draws a random one, and ToString prints the bare Guid.
 */
namespace Pelveza.OperationalHistory;

public readonly record struct OccurrenceId(Guid Value)
{
    public static OccurrenceId New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}
