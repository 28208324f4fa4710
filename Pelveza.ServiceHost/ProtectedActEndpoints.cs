using Pelveza.Kernel;

namespace Pelveza.ServiceHost;

// ADR-004 §3.3: every route that crosses Protected Application Access
// identifies the requirement the act must satisfy.
public sealed record RequiresAct(OperationName Act);

// A route declared as serving no authoritative institutional contents.
public sealed record NotAnAuthoritativeSurface(string Reason);

// A route declared as part of the first-run constitutional surface.
public sealed record FirstRunConstitutionalSurface(string Reason);

/// <summary>
/// WithMetadata appends, so calling one of these twice on a route adds two entries. The reason
/// strings are stored as given, without validation.
/// </summary>
public static class ProtectedActEndpoints
{
    // Metadata only; these methods enforce nothing themselves.
    public static RouteHandlerBuilder RequireAct(
        this RouteHandlerBuilder builder, OperationName act) =>
        builder.WithMetadata(new RequiresAct(act));

    public static RouteHandlerBuilder DeclareNotAuthoritative(
        this RouteHandlerBuilder builder, string reason) =>
        builder.WithMetadata(new NotAnAuthoritativeSurface(reason));

    public static RouteHandlerBuilder DeclareFirstRunConstitutional(
        this RouteHandlerBuilder builder, string reason) =>
        builder.WithMetadata(new FirstRunConstitutionalSurface(reason));
}
