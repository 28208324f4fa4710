// The global Program that the host's Program.cs top-level statements build (its own empty
// `public partial class Program` stands at its end).
public partial class Program
{
    /// <summary>
    /// The context the serving certificate is resolved in: the host environment, the same one the
    /// machine-trust admission gate is later required against.
    /// </summary>
    static Microsoft.Extensions.Hosting.IHostEnvironment MachineTrustServingContext(
        WebApplicationBuilder builder) => builder.Environment;
}
