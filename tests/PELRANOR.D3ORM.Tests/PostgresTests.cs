using System.Diagnostics;
using Npgsql;
using PELRANOR.D3ORM.Common.Impl;
using PELRANOR.D3ORM.Common.Models;

namespace PELRANOR.D3ORM.Tests;

/// <summary>
/// A throwaway PostgreSQL server for the jobs SQLite has no part for: initdb into a new temp
/// folder, listening only on a unix socket there, stopped when the tests end. initdb refuses root,
/// so as root the server's programs run as the postgres user.
/// </summary>
public sealed class PostgresServer : IDisposable
{
    readonly string bin = Run("pg_config", "--bindir").Trim();
    readonly string[] asUser = Environment.UserName == "root" ? new[] { "runuser", "-u", "postgres", "--" } : Array.Empty<string>();
    readonly string folder;

    public string ConnectionString => $"Host={folder};Username=postgres;Database=postgres";

    public PostgresServer()
    {
        folder = RunAs("mktemp", "-d").Trim();
        try
        {
            RunAs(Path.Combine(bin, "initdb"), "-D", $"{folder}/data", "-U", "postgres", "--auth=trust");
            RunAs(Path.Combine(bin, "pg_ctl"), "start", "-w", "-D", $"{folder}/data", "-l", $"{folder}/log", "-o", $"-k {folder} -c listen_addresses=");
        }
        catch (Exception e)
        {
            throw new InvalidOperationException(e.Message + (File.Exists($"{folder}/log") ? File.ReadAllText($"{folder}/log") : ""));
        }
    }

    public void Dispose()
    {
        RunAs(Path.Combine(bin, "pg_ctl"), "stop", "-m", "fast", "-D", $"{folder}/data");
        Directory.Delete(folder, true);
    }

    string RunAs(params string[] command) => Run(asUser.Concat(command).ToArray());

    /// <summary>
    /// Runs a program to its end and returns what it printed; a non-zero exit throws with its output.
    /// </summary>
    static string Run(params string[] command)
    {
        var start = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in command.Skip(1))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{string.Join(" ", command)} exited {process.ExitCode}: {output}{error.Result}");
    }
}

public sealed class PostgresTests(PostgresServer server) : IClassFixture<PostgresServer>
{
    [Fact]
    public void ExecuteNonQueryStoredProcedure_calls_the_procedure_with_its_parameters()
    {
        using var connection = new NpgsqlConnection(server.ConnectionString);
        connection.Open();
        using (var command = new NpgsqlCommand("CREATE TABLE notes (name text, amount int);"
            + "CREATE PROCEDURE add_note(name text, amount int) LANGUAGE sql AS $$ INSERT INTO notes VALUES (name, amount) $$;", connection))
            command.ExecuteNonQuery();
        var repo = new D3AggRootRepository<RepositoryTests.Order>(connection, new TestContext(new Dictionary<Type, EntityMapping> { [typeof(RepositoryTests.Order)] = new() }));

        repo.ExecuteNonQueryStoredProcedure("add_note", new[] { new NpgsqlParameter("name", "A"), new NpgsqlParameter("amount", 1) });
        repo.ExecuteNonQueryStoredProcedure("add_note", new[] { new NpgsqlParameter("name", "B"), new NpgsqlParameter("amount", 2) });

        using var read = new NpgsqlCommand("SELECT string_agg(name || amount, ',' ORDER BY name) FROM notes", connection);
        Assert.Equal("A1,B2", read.ExecuteScalar());
    }
}
