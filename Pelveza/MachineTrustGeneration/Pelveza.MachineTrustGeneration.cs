using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;

namespace Pelveza.MachineTrustGeneration;

/// <summary>The posture in which the daemon serves.</summary>
public enum ServingPosture
{
    /// <summary>A standalone daemon.</summary>
    Standalone,

    /// <summary>A server daemon.</summary>
    Server,
}

/// <summary>The machine certificate generation result.</summary>
public enum GenerationOutcome
{
    /// <summary>A certificate was generated.</summary>
    Generated,

    /// <summary>An existing certificate was kept.</summary>
    Converged,

    /// <summary>A conflict stopped generation.</summary>
    RefusedConflicting,

    /// <summary>Generation failed.</summary>
    Failed,
}

/// <summary>The selector storage for machine trust.</summary>
public interface ISelectorCarrier
{
    /// <summary>Reads the entry's current value with each field.</summary>
    SelectorState Read();

    /// <summary>Writes the three fields.</summary>
    void Write(string subjectDistinguishedName, string storeName, string storeLocation);
}

/// <summary>Machine-store discovery, creation, and ACL operations.</summary>
public interface IMachineCertStore
{
    /// <summary>
    /// Returns the certificates in the local machine store whose subject matches,
    /// compared case-insensitively.
    /// </summary>
    IReadOnlyList<MachineTrustCandidate> FindBySubject(string subjectDistinguishedName);

    /// <summary>
    /// Creates a non-exportable RSA key and self-signed certificate with the
    /// supplied names and returns the new thumbprint.
    /// </summary>
    string CreateSelfSignedNonExportable(ServingIdentity identity);

    /// <summary>Whether the serving principal already holds read access to the private-key file.</summary>
    bool ServingPrincipalHasKeyRead(string thumbprint, string servingPrincipal);

    /// <summary>Grants the principal read access to the private-key file.</summary>
    void GrantServingPrincipalKeyRead(string thumbprint, string servingPrincipal);
}
