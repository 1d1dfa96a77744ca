/*
 * Drives the db commands through Cli.Run as a shell would, asserting exit codes and text. 0 means
 * success, 1 means the command ran but its target was missing or the connection failed, and 2
 * means the arguments were refused. Each test gets a fresh Cli whose Data folder holds the
 * settings and database files, so state carries over only between calls within one test. The
 * MariaDB test creates a throwaway user through the mariadb client, drops it in finally, and is
 * skipped by CliMariaDbFact when no server answers.
 */
using System.Diagnostics;

namespace BelteZa.Tests;

/// <summary>The db commands, typed as a user types them.</summary>
public class CliDb
{
    [Fact]
    public void ListAndAddSqlite()
    {
        using var cli = new Cli();
        // Before anything is added, list still succeeds and shows the "No database yet" text.
        var empty = cli.Run("db", "list");
        Assert.Equal(0, empty.Code);
        Assert.Contains("No database yet", empty.Out);

        // Without --file the database is made in the program's folder.
        var shop = cli.Run("db", "add", "sqlite", "--name", "shop");
        Assert.Equal(0, shop.Code);
        Assert.Contains("Connected. SQLite", shop.Out);
        var file = Path.Combine(cli.Data, "databases", "shop.sqlite");
        Assert.True(File.Exists(file));

        // Pointing a second source at an existing file needs no --create.
        Assert.Equal(0, cli.Run("db", "add", "sqlite", "--name", "again", "--file", file).Code);

        var missing = Path.Combine(cli.Data, "new", "other.sqlite");
        // A file that does not exist yet is refused with exit 2, the error names --create, and
        // nothing is written to disk.
        var refused = cli.Run("db", "add", "sqlite", "--name", "other", "--file", missing);
        Assert.Equal(2, refused.Code);
        Assert.Contains("--create", refused.Err);
        Assert.False(File.Exists(missing));
        // With --create, both the file and its missing parent folder "new" are made.
        Assert.Equal(0, cli.Run("db", "add", "sqlite", "--name", "other", "--file", missing, "--create").Code);
        Assert.True(File.Exists(missing));

        var list = cli.Run("db", "list").Out;
        Assert.Contains("shop", list);
        Assert.Contains("again", list);
        // A source placed with --file is listed with its full path.
        Assert.Contains(missing, list);
    }

    [CliMariaDbFact]
    public void AddMySqlConnectsWithAPassword()
    {
        // The user name and password are unique to this run, so they do not collide with other
        // runs on the same server.
        var user = "bz_" + Guid.NewGuid().ToString("N")[..10];
        var pass = "pw-" + Guid.NewGuid().ToString("N")[..10];
        Assert.Equal(0, CliMariaDb.Run($"CREATE USER '{user}'@'127.0.0.1' IDENTIFIED BY '{pass}'; CREATE USER '{user}'@'localhost' IDENTIFIED BY '{pass}';"));
        try
        {
            using var cli = new Cli();
            var add = cli.Run("db", "add", "mysql", "--name", "m", "--user", user, "--password", pass);
            Assert.Equal(0, add.Code);
            Assert.Contains("Connected", add.Out);
            // Runs a statement on the new source and reports the row count.
            var sql = cli.Run("db", "sql", "--db", "m", "SELECT 1");
            Assert.Equal(0, sql.Code);
            Assert.Contains("1 row(s).", sql.Out);

            // A wrong password is kept with the entry, and the failed connection is reported.
            var wrong = cli.Run("db", "add", "mysql", "--name", "w", "--user", user, "--password", "not-it");
            // A failed login still stores the entry, so the command ends with 1 rather than 2.
            Assert.Equal(1, wrong.Code);
            Assert.Contains("refused the user name or password", wrong.Out);
        }
        finally { CliMariaDb.Run($"DROP USER '{user}'@'127.0.0.1'; DROP USER '{user}'@'localhost';"); }
    }

    [Fact]
    public void StatusOnOffSetAndRemove()
    {
        using var cli = new Cli();
        cli.Run("db", "add", "sqlite", "--name", "a");
        cli.Run("db", "add", "sqlite", "--name", "b");

        var status = cli.Run("db", "status", "--db", "a");
        Assert.Equal(0, status.Code);
        Assert.Contains("Connected. SQLite", status.Out);
        Assert.Equal(0, cli.Run("db", "test", "--db", "b").Code);
        // A --db name that matches no source is an argument error (2).
        Assert.Equal(2, cli.Run("db", "status", "--db", "nope").Code);

        Assert.Equal(0, cli.Run("db", "off", "--db", "a").Code);
        // A source that is switched off reports "nobody (switched off)", and list shows its state
        // as off or on.
        Assert.Contains("nobody (switched off)", cli.Run("db", "status", "--db", "a").Out);
        Assert.Matches(@"a\s+off", cli.Run("db", "list").Out);
        Assert.Equal(0, cli.Run("db", "on", "--db", "a").Code);
        Assert.Matches(@"a\s+on", cli.Run("db", "list").Out);

        // Renaming b to a name another source already has is refused with exit 2.
        var clash = cli.Run("db", "set", "--db", "b", "--name", "a");
        Assert.Equal(2, clash.Code);
        Assert.Contains("already used", clash.Err);
        Assert.Equal(0, cli.Run("db", "set", "--db", "b", "--name", "c").Code);

        // A MySQL source on a closed port: kept, reported as not connected, and its port checked.
        Assert.Equal(1, cli.Run("db", "add", "mysql", "--name", "m", "--port", "9", "--user", "x").Code);
        // 70000 is above 65535, the largest TCP port, so set refuses it as a bad port.
        var port = cli.Run("db", "set", "--db", "m", "--port", "70000");
        Assert.Equal(2, port.Code);
        Assert.Contains("bad port", port.Err);

        Assert.Equal(0, cli.Run("db", "remove", "--db", "c").Code);
        // Removing c a second time fails with 1.
        Assert.Equal(1, cli.Run("db", "remove", "c").Code);
        var list = cli.Run("db", "list").Out;
        Assert.DoesNotMatch(@"(?m)^c\s", list);
        // The MySQL source m is still listed, as host:port followed by the user name.
        Assert.Contains("127.0.0.1:9 as x", list);
    }

    [Fact]
    public void SqlAndQueries()
    {
        using var cli = new Cli();
        cli.Run("db", "add", "sqlite", "--name", "shop");
        // With only one source configured, --db can be left out.
        var create = cli.Run("db", "sql", "CREATE TABLE notes (id INTEGER PRIMARY KEY, title TEXT)");
        Assert.Equal(0, create.Code);
        Assert.Contains("Done.", create.Out);
        // RunWith feeds the text to standard input. Several statements separated by ';' run in
        // order, and the SELECT prints its rows tab-separated.
        var piped = cli.RunWith("INSERT INTO notes (title) VALUES ('milk');\nSELECT id, title FROM notes;\n", "db", "sql", "--db", "shop");
        Assert.Equal(0, piped.Code);
        Assert.Contains("1\tmilk", piped.Out);

        // The query name is stored lowercased, and its summary lists the @t parameter as
        // "bytitle(t)".
        var read = cli.Run("db", "query", "add", "ByTitle", "--sql", "SELECT * FROM notes WHERE title = @t");
        Assert.Equal(0, read.Code);
        Assert.Contains("bytitle(t)", read.Out);
        Assert.Equal(0, cli.Run("db", "query", "add", "addnote", "--sql", "INSERT INTO notes (title) VALUES (@title)", "--write").Code);
        // Two statements in one query are refused, and the refused query is not saved (it is
        // absent from the list below).
        var refused = cli.Run("db", "query", "add", "wipe", "--sql", "SELECT 1; DROP TABLE notes");
        Assert.Equal(2, refused.Code);
        Assert.Contains("One statement only", refused.Err);
        // The name "tables" is refused even though its SQL is valid.
        Assert.Equal(2, cli.Run("db", "query", "add", "tables", "--sql", "SELECT 1").Code);

        var queries = cli.Run("db", "queries").Out;
        // The list shows built-in queries such as first_rows(table) alongside the user's own.
        Assert.Contains("first_rows(table)", queries);
        Assert.Contains("bytitle(t)  - Your query  [yours]", queries);
        Assert.Contains("addnote(title)  - Your query (changes data)  [yours, changes data]", queries);
        Assert.DoesNotContain("wipe", queries);

        Assert.Equal(0, cli.Run("db", "query", "remove", "bytitle").Code);
        Assert.Equal(1, cli.Run("db", "query", "remove", "bytitle").Code);
        Assert.DoesNotContain("bytitle", cli.Run("db", "queries").Out);
    }
}

/// <summary>A test that needs the local MariaDB server; skipped when none answers.</summary>
public sealed class CliMariaDbFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip in the constructor makes xUnit report the test as skipped instead of failed.
    /// </summary>
    public CliMariaDbFactAttribute()
    {
        if (!CliMariaDb.Answers) Skip = "No MariaDB server answers on this machine.";
    }
}

/// <summary>The local MariaDB server, reached as root through its socket with the mariadb client.</summary>
public static class CliMariaDb
{
    /// <summary>
    /// Probed once, when the class is first used, by running SELECT 1.
    /// </summary>
    public static readonly bool Answers = Run("SELECT 1") == 0;

    public static int Run(string sql)
    {
        try
        {
            // Runs the mariadb client found on the PATH with its default login, with "-e" and the
            // SQL as separate arguments.
            var psi = new ProcessStartInfo("mariadb") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(sql);
            using var p = Process.Start(psi)!;
            // The output is read and thrown away; only the exit code matters to callers.
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            // Waits at most 30 seconds. A timeout returns -1, as does a client that cannot start,
            // so callers treat both as failure.
            return p.WaitForExit(30_000) ? p.ExitCode : -1;
        }
        catch (Exception) { return -1; }
    }
}
