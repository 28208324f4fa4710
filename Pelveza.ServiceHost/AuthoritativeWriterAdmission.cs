using Npgsql;

namespace Pelveza.ServiceHost;

/// <summary>
/// The shared-database writer admission (R1-OB-02): a session-scoped advisory lock held on a
/// connection of its own for as long as the host serves. A second host on the same database is
/// not admitted. The lock ends with its session, so a crashed host releases it.
/// </summary>
public sealed class AuthoritativeWriterAdmission
{
    /// <summary>The advisory lock key of the authoritative writer.</summary>
    const long WriterLockKey = 0x50656C76657A61; // "Pelveza"

    readonly NpgsqlConnection? _session;

    AuthoritativeWriterAdmission(NpgsqlConnection? session) => _session = session;

    public bool Admitted => _session is not null;

    public static async Task<AuthoritativeWriterAdmission> TryAdmitAsync(string connectionString, CancellationToken ct = default)
    {
        // Pooling is off so the lock's session is this connection's own, closed when it is released.
        var session = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString);
        await session.OpenAsync(ct);
        await using var command = new NpgsqlCommand("select pg_try_advisory_lock(@key)", session);
        command.Parameters.AddWithValue("key", WriterLockKey);
        if ((bool)(await command.ExecuteScalarAsync(ct))!)
            return new AuthoritativeWriterAdmission(session);

        await session.DisposeAsync();
        return new AuthoritativeWriterAdmission(null);
    }

    public void Release() => _session?.Dispose();
}
