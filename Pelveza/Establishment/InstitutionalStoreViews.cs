using Npgsql;
using Pelveza.Deployment;
using Pelveza.InstallationBinding;
using Pelveza.InstallationModel;
using Pelveza.RecoveryKeyGeneration;

namespace Pelveza.Establishment;

/// <summary>
/// The institutional store as the establishment boundary reaches it: the deployment that Pelveza.PostgresBootstrap
/// records, confirmed by the cluster's own answer (Deployment), read as
/// <c>pelveza_establishment_observer</c>, the role Pelveza.PostgresBootstrap maps the PelvezaEstablishment service to and
/// the migration grants its two governance reads (<c>binding_establishment_detail</c>,
/// <c>system_verification_keys</c>).
/// </summary>
internal static class ObserverConnection
{
    public const string Role = "pelveza_establishment_observer";

    /// <summary>An open connection to the verified deployment, or why there is none.</summary>
    public static (NpgsqlConnection? Connection, string? Refusal) Open(string? descriptorPath, string connectAs)
    {
        var resolution = DeploymentResolver.ResolveVerified(connectAs, descriptorPath);
        if (resolution.Deployment is null) return (null, resolution.Refusal);
        var connection = new NpgsqlConnection(
            ClusterIdentity.ConnectionStringFor(resolution.Deployment.Descriptor, connectAs));
        connection.Open();
        return (connection, null);
    }
}

/// <summary>
/// Supplies <see cref="IInstitutionalStoreView"/>: the deployment descriptor is what Pelveza.PostgresBootstrap writes
/// once the cluster, its roles and the database exist, so no descriptor is no store; a descriptor
/// whose cluster does not answer, or answers as another cluster, is unobservable, never absent.
/// </summary>
public sealed class DeploymentStoreView : IInstitutionalStoreView
{
    private readonly string? _descriptorPath;
    private readonly string _connectAs;

    /// <param name="descriptorPath">The deployment descriptor; null reads Deployment's fixed locus.</param>
    public DeploymentStoreView(string? descriptorPath = null, string connectAs = ObserverConnection.Role)
    {
        _descriptorPath = descriptorPath;
        _connectAs = connectAs;
    }

    public InstitutionalStoreObservation Observe()
    {
        var path = _descriptorPath ?? DeploymentLocus.DescriptorPath;
        if (!File.Exists(path))
            return new InstitutionalStoreObservation(InstitutionalStoreReadiness.Absent,
                $"No deployment is recorded at {path}; the installation-owned store has not been provisioned.");

        var resolution = DeploymentResolver.ResolveVerified(_connectAs, path);
        return resolution.Deployment is { } deployment
            ? new InstitutionalStoreObservation(InstitutionalStoreReadiness.Present,
                $"The deployment {deployment.Descriptor.Host}:{deployment.Descriptor.Port}/{deployment.Descriptor.Database} "
                + $"answered as cluster {deployment.AnsweringClusterIdentifier}.")
            : new InstitutionalStoreObservation(InstitutionalStoreReadiness.Unobservable, resolution.Refusal!);
    }
}

/// <summary>
/// Supplies <see cref="IBindingEstablishmentView"/> from <c>binding_establishment_detail</c>, the
/// row the binding authority writes beside its occurrence. One committed establishment is verified
/// through the binding-establishment protocol, as the R8 continuation verifies it; none is
/// NoneCommitted; more than one, or a store that cannot be read, is unobservable.
/// </summary>
public sealed class BindingEstablishmentDetailView : IBindingEstablishmentView, IBindingEstablishmentReader
{
    private readonly string? _descriptorPath;
    private readonly string _connectAs;

    public BindingEstablishmentDetailView(string? descriptorPath = null, string connectAs = ObserverConnection.Role)
    {
        _descriptorPath = descriptorPath;
        _connectAs = connectAs;
    }

    public BindingEstablishmentObservation Observe()
    {
        var (rows, refusal) = Read(null);
        if (rows is null)
            return new BindingEstablishmentObservation(BindingEstablishmentFinding.Unobservable, null, refusal!);
        if (rows.Count == 0)
            return new BindingEstablishmentObservation(BindingEstablishmentFinding.NoneCommitted, null,
                "No Binding Establishment is committed.");
        if (rows.Count > 1)
            return new BindingEstablishmentObservation(BindingEstablishmentFinding.Unobservable, null,
                $"{rows.Count} Binding Establishments are committed; which one binds this installation cannot be read.");

        var (occurrence, transaction) = rows[0];
        var checkpoint = new TransitionCheckpoint(
            transaction, "provisioned", "established", new[] { InstallationObjectId.ProvenanceRecord });
        var (disposition, proof) = BindingEstablishmentProtocol.Verify(checkpoint,
            InstitutionalCommitObservation.Committed(new BindingEstablishmentOccurrence(occurrence, transaction)));
        return proof is null
            ? new BindingEstablishmentObservation(BindingEstablishmentFinding.Unobservable, null, disposition.Explanation)
            : new BindingEstablishmentObservation(BindingEstablishmentFinding.Committed, proof,
                $"A Binding Establishment is committed under transaction '{transaction}'.");
    }

    /// <summary>The reader the R8 continuation resolves its proof through, over the same rows.</summary>
    public Task<BindingEstablishmentReading> ReadByTransactionAsync(string transactionId, CancellationToken ct = default)
    {
        var (rows, refusal) = Read(transactionId);
        return Task.FromResult(rows switch
        {
            null => new BindingEstablishmentReading(BindingEstablishmentReadingFinding.Unobservable,
                new BindingEstablishmentCorrelation(string.Empty, transactionId), refusal),
            [] => new BindingEstablishmentReading(BindingEstablishmentReadingFinding.Absent,
                new BindingEstablishmentCorrelation(string.Empty, transactionId)),
            _ => new BindingEstablishmentReading(BindingEstablishmentReadingFinding.Read,
                new BindingEstablishmentCorrelation(rows[0].Occurrence, transactionId)),
        });
    }

    private (List<(string Occurrence, string Transaction)>? Rows, string? Refusal) Read(string? transactionId)
    {
        try
        {
            var (connection, refusal) = ObserverConnection.Open(_descriptorPath, _connectAs);
            if (connection is null) return (null, refusal);
            using (connection)
            {
                using var command = new NpgsqlCommand(
                    "select \"OccurrenceId\", \"TransactionId\" from binding_establishment_detail"
                    + " where @transaction::text is null or \"TransactionId\" = @transaction", connection);
                command.Parameters.Add(new NpgsqlParameter("transaction", NpgsqlTypes.NpgsqlDbType.Text)
                    { Value = (object?)transactionId ?? DBNull.Value });
                using var reader = command.ExecuteReader();
                var rows = new List<(string, string)>();
                while (reader.Read()) rows.Add((reader.GetGuid(0).ToString(), reader.GetString(1)));
                return (rows, null);
            }
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException or TimeoutException)
        {
            return (null, $"The committed Binding Establishment could not be read ({e.GetType().Name}: {e.Message}).");
        }
    }
}

/// <summary>
/// Supplies <see cref="IRecoveryEnrolmentView"/>: the recovery key is enrolled when
/// <c>system_verification_keys</c> holds an Active row carrying this machine's recovery key's
/// public SubjectPublicKeyInfo (RecoveryKeyGeneration). No machine key, or no row carrying it, is absent; a key or
/// store that cannot be read is unobservable.
/// </summary>
public sealed class RecoveryKeyEnrolmentView : IRecoveryEnrolmentView
{
    private readonly string? _descriptorPath;
    private readonly string _connectAs;

    public RecoveryKeyEnrolmentView(string? descriptorPath = null, string connectAs = ObserverConnection.Role)
    {
        _descriptorPath = descriptorPath;
        _connectAs = connectAs;
    }

    public RecoveryEnrolmentObservation Observe()
    {
        byte[] publicKey;
        try
        {
            if (!WindowsRecoveryKey.Exists())
                return new RecoveryEnrolmentObservation(RecoveryEnrolmentState.Absent,
                    $"No recovery key '{WindowsRecoveryKey.KeyName}' exists on this machine.");
            publicKey = WindowsRecoveryKey.ExportPublicSubjectPublicKeyInfo();
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            return new RecoveryEnrolmentObservation(RecoveryEnrolmentState.Unobservable,
                $"The machine's recovery key could not be read ({e.GetType().Name}: {e.Message}).");
        }

        return Observe(publicKey);
    }

    /// <summary>Whether an Active system verification key carries <paramref name="publicKey"/> (a SubjectPublicKeyInfo).</summary>
    public RecoveryEnrolmentObservation Observe(byte[] publicKey)
    {
        try
        {
            var (connection, refusal) = ObserverConnection.Open(_descriptorPath, _connectAs);
            if (connection is null) return new RecoveryEnrolmentObservation(RecoveryEnrolmentState.Unobservable, refusal!);
            using (connection)
            {
                using var command = new NpgsqlCommand(
                    "select count(*) from system_verification_keys"
                    + " where \"SubjectPublicKeyInfo\" = @key and \"SlotState\" = 'Active'", connection);
                command.Parameters.AddWithValue("key", publicKey);
                return Convert.ToInt64(command.ExecuteScalar()) > 0
                    ? new RecoveryEnrolmentObservation(RecoveryEnrolmentState.Enrolled,
                        "The recovery key's public half is enrolled as an Active system verification key.")
                    : new RecoveryEnrolmentObservation(RecoveryEnrolmentState.Absent,
                        "The recovery key exists and no Active system verification key carries its public half.");
            }
        }
        catch (Exception e) when (e is NpgsqlException or InvalidOperationException or TimeoutException)
        {
            return new RecoveryEnrolmentObservation(RecoveryEnrolmentState.Unobservable,
                $"The system verification keys could not be read ({e.GetType().Name}: {e.Message}).");
        }
    }
}
