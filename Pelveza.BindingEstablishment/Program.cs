using Pelveza.BindingEstablishment;
using Pelveza.Deployment;

// The binding actor (PelvezaBindingEstablishment): serves pelveza-binding-establishment one request at
// a time until stopped: accepts the host's frame, establishes the installation binding on the
// deployment that Deployment's descriptor names (--descriptor overrides its locus), and reports the status.
var descriptor = Array.IndexOf(args, "--descriptor") is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try
{
    while (!stop.IsCancellationRequested)
    {
        using var channel = new BindingActorChannel();
        if (await channel.AcceptOneAsync(TimeSpan.FromMinutes(1), stop.Token) is not { } request) continue;
        var resolution = DeploymentResolver.ResolveVerified(BindingEstablishmentIdentity.EstablishmentRole, descriptor);
        var (status, detail) = resolution.Deployment is { } deployment
            ? await BindingEstablishmentOperation.EstablishAsync(deployment.Descriptor, request.PrincipalId, request.Correlation, stop.Token)
            : (BindingActorStatus.Failed, resolution.Refusal!);
        await channel.RespondAsync(status, detail, stop.Token);
    }
}
catch (OperationCanceledException) when (stop.IsCancellationRequested)
{
}
catch (PlatformNotSupportedException e)
{
    // The pipe is created only with its access list (SYSTEM, Administrators, NT SERVICE\Pelveza),
    // which this platform cannot build.
    Console.Error.WriteLine($"The {BindingActorChannel.PipeName} pipe was not opened: its access list needs Windows. {e.GetType().Name}: {e.Message} Nothing was served.");
    return 3;
}
return 0;
