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
    public int Port { get; } = MosquittoBroker.FreePort();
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

/// <summary>
/// A throwaway MariaDB server from Debian's mariadb-server package: a new data folder made with
/// mariadb-install-db, listening on 127.0.0.1 only, without grant checks, with a database "plant".
/// MySql.Data reads every collation id when it connects, and MariaDB 10.10 and later list some
/// with none unless old_mode has NO_NULL_COLLATION_IDS.
/// </summary>
public sealed class MariaDbServer : IDisposable
{
    public int Port { get; } = MosquittoBroker.FreePort();
    public string ConnectionString => $"Server=127.0.0.1;Port={Port};Database=plant;User ID=calrorel;Password=x";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"calrorel-maria-{Guid.NewGuid():N}");
    private readonly Process _process;

    public MariaDbServer()
    {
        Directory.CreateDirectory(_dir);
        var install = Process.Start(new ProcessStartInfo("mariadb-install-db",
            $"--no-defaults --datadir={_dir}/data --user=root --auth-root-authentication-method=normal") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        install.StandardOutput.ReadToEnd();
        install.WaitForExit();
        _process = Process.Start(new ProcessStartInfo("mariadbd",
            $"--no-defaults --datadir={_dir}/data --socket={_dir}/sock --port={Port} --bind-address=127.0.0.1 --skip-grant-tables --user=root --old-mode=NO_NULL_COLLATION_IDS")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        for (int i = 0; ; i++)
        {
            try
            {
                using var connection = new MySql.Data.MySqlClient.MySqlConnection($"Server=127.0.0.1;Port={Port};User ID=calrorel;Password=x");
                connection.Open();
                new MySql.Data.MySqlClient.MySqlCommand("CREATE DATABASE plant", connection).ExecuteNonQuery();
                return;
            }
            catch (Exception) when (i < 100) { Thread.Sleep(200); }
        }
    }

    public object? Execute(string sql)
    {
        using var connection = new MySql.Data.MySqlClient.MySqlConnection(ConnectionString);
        connection.Open();
        return new MySql.Data.MySqlClient.MySqlCommand(sql, connection).ExecuteScalar();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(_dir, true);
    }
}
