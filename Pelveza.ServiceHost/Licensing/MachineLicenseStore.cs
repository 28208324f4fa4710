using Pelveza.Deployment;

namespace Pelveza.ServiceHost.Licensing;

/// <summary>
/// The signed edition grant file held for this machine: <c>license.json</c> beside the deployment
/// descriptor, in the protected machine directory (<see cref="DeploymentLocus.Root"/>).
/// </summary>
public sealed class MachineLicenseStore(string path)
{
    public const string FileName = "license.json";

    public string Path { get; } = path;

    public static MachineLicenseStore ForCurrentMachine() =>
        new(System.IO.Path.Combine(DeploymentLocus.Root, FileName));

    /// <summary>The grant file's bytes, or null when no grant file is present.</summary>
    public byte[]? Read() => File.Exists(Path) ? File.ReadAllBytes(Path) : null;
}
