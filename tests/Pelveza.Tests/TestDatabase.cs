/*
 * Creates a uniquely named PostgreSQL database on the server given by PELVEZA_TEST_POSTGRES and
 * drops it on disposal. Creating and dropping connect to the postgres maintenance database, while
 * ConnectionString and ScalarAsync target the new database.
 */
using Npgsql;

namespace Pelveza.Tests;

/// <summary>
/// A database of its own on the PostgreSQL server that PELVEZA_TEST_POSTGRES names, dropped on disposal.
/// </summary>
internal sealed class TestDatabase : IAsyncDisposable
{
    private readonly string _server;

    private TestDatabase(string server, string name)
    {
        _server = server;
        Name = name;
        // The server's connection string with only the database name replaced.
        ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
    }

    public string Name { get; }
    public string ConnectionString { get; }

    /// <summary>The server; a test that needs it fails with this message when the setting is absent.</summary>
    public static string Server => Environment.GetEnvironmentVariable("PELVEZA_TEST_POSTGRES") is { Length: > 0 } server
        ? server
        : throw new InvalidOperationException(
            "PELVEZA_TEST_POSTGRES is not set: the database tests need a PostgreSQL server, e.g. "
            + "\"Host=127.0.0.1;Port=55432;Username=postgres\" (README, Build and test).");

    public static async Task<TestDatabase> CreateAsync(string area)
    {
        // The N format gives the GUID in letters and digits only, after the area prefix; the name
        // is also quoted in the SQL.
        var database = new TestDatabase(Server, $"{area}_{Guid.NewGuid():N}");
        await ExecuteAsync(database._server, "postgres", $"CREATE DATABASE \"{database.Name}\"");
        return database;
    }

    public Task<object?> ScalarAsync(string sql) => ExecuteAsync(_server, Name, sql);

    public async ValueTask DisposeAsync()
    {
        // Clears pooled connections first; FORCE then ends any sessions still open, so the drop
        // does not fail on a database in use.
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync(_server, "postgres", $"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)");
    }

    /// <summary>
    /// Opens a new connection for each statement and returns the first column of the first row, or
    /// null when there is none.
    /// </summary>
    private static async Task<object?> ExecuteAsync(string server, string database, string sql)
    {
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(server) { Database = database }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }
}
