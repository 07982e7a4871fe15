using System.Diagnostics;
using Npgsql;

namespace Calrorel.Tests.Routes;

/// <summary>
/// A throwaway PostgreSQL server from Debian's postgresql package: a new cluster in a temporary
/// folder, listening on 127.0.0.1 only, with trust authentication, a user "calrorel" and a
/// database "plant" with a schema "doc" (CrateDB's). As root it runs as the "postgres" user.
/// </summary>
public sealed class PostgresServer : IDisposable
{
    public const int Port = 20532;
    public string ConnectionString => $"Host=127.0.0.1;Port={Port};Database=plant;Username=calrorel;Password=x";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"calrorel-pg-{Guid.NewGuid():N}");

    public PostgresServer()
    {
        var bin = Directory.GetDirectories("/usr/lib/postgresql").OrderBy(d => d).Last() + "/bin/";
        Directory.CreateDirectory(_dir);
        bool root = Environment.UserName == "root";
        if (root) Run("chown", $"postgres {_dir}");
        Run(bin + "initdb", $"-D {_dir}/data -U calrorel --auth=trust", root);
        Run(bin + "pg_ctl", $"-D {_dir}/data -w -l {_dir}/log start -o \"-p {Port} -k {_dir} -c listen_addresses=127.0.0.1\"", root);
        using var connection = new NpgsqlConnection($"Host=127.0.0.1;Port={Port};Database=postgres;Username=calrorel");
        connection.Open();
        new NpgsqlCommand("CREATE DATABASE plant", connection).ExecuteNonQuery();
        Execute("CREATE SCHEMA doc");
    }

    public object? Execute(string sql)
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        return new NpgsqlCommand(sql, connection).ExecuteScalar();
    }

    private static void Run(string file, string arguments, bool asPostgres = false)
    {
        var start = asPostgres
            ? new ProcessStartInfo("runuser", $"-u postgres -- {file} {arguments}")
            : new ProcessStartInfo(file, arguments);
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new Exception($"{file} failed: {output}");
    }

    public void Dispose()
    {
        var bin = Directory.GetDirectories("/usr/lib/postgresql").OrderBy(d => d).Last() + "/bin/";
        try { Run(bin + "pg_ctl", $"-D {_dir}/data -m immediate stop", Environment.UserName == "root"); } catch { }
        Directory.Delete(_dir, true);
    }
}
