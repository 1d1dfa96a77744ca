/*
 * Pins the rules behind the db commands by calling LocalDb, DbSource and DbSettings directly,
 * without the CLI. It covers which SELECT and write statements pass the checks and the text each
 * refusal begins with, how parameters are found and bound, how names are cleaned, and how an older
 * single-source settings file is read and saved back. ValuesAreBoundNotPasted builds a real SQLite
 * file, fills it through OwnerSqlAsync, and then asks through RunAsync, which runs only stored
 * queries that still pass the checks.
 */
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

/// <summary>The rules the db commands rest on: statement checks, binding, names, the old settings file.</summary>
public class CliDbRules
{
    [Fact]
    public void StatementChecks()
    {
        // Names that merely contain or quote a keyword, such as updated_at and `offset`, pass, and
        // one trailing semicolon is accepted.
        Assert.Null(LocalDb.ValidateSql("SELECT updated_at, `offset` FROM t WHERE a = @a ;"));
        Assert.Null(LocalDb.ValidateSql("WITH x AS (SELECT 1) SELECT * FROM x"));
        // A statement that is empty once its semicolon and spaces are gone asks for a SELECT.
        Assert.Equal("Write the SELECT statement.", LocalDb.ValidateSql(" ; "));
        Assert.StartsWith("It must start with SELECT", LocalDb.ValidateSql("DELETE FROM t WHERE id = 1"));
        // "into" inside a SELECT is refused, regardless of its case.
        Assert.StartsWith("\"into\" is not allowed", LocalDb.ValidateSql("SELECT * into x FROM t"));
        Assert.StartsWith("One statement only", LocalDb.ValidateSql("SELECT 1; SELECT 2"));
        // '#' is treated as the start of a comment.
        Assert.StartsWith("No comments", LocalDb.ValidateSql("SELECT 1 # x"));
        Assert.StartsWith("{ } and @@", LocalDb.ValidateSql("SELECT @@version"));
        // Seventeen distinct parameters, @v0 to @v16, exceed the limit of 16.
        Assert.StartsWith("16 values", LocalDb.ValidateSql("SELECT " + string.Join(", ", Enumerable.Range(0, 17).Select(i => "@v" + i))));
        // The text is 4009 characters long ("SELECT '", 4000 x's and a quote), which is over the
        // length limit.
        Assert.StartsWith("Too long", LocalDb.ValidateSql("SELECT '" + new string('x', 4000) + "'"));

        Assert.Null(LocalDb.ValidateWriteSql("INSERT INTO t (a) VALUES (@a)"));
        Assert.Null(LocalDb.ValidateWriteSql("DELETE FROM t WHERE id = @id"));
        // An UPDATE without WHERE is refused, while the DELETE above passes because it has one.
        Assert.StartsWith("An UPDATE or DELETE needs a WHERE", LocalDb.ValidateWriteSql("UPDATE t SET a = @a"));
        Assert.StartsWith("It must start with INSERT", LocalDb.ValidateWriteSql("SELECT 1"));
        // Forbidden names are checked in writes too, even inside an INSERT ... SELECT.
        Assert.StartsWith("\"sleep\" is not allowed", LocalDb.ValidateWriteSql("INSERT INTO t SELECT sleep(5)"));

        Assert.Equal(new[] { "a", "b" }, LocalDb.ParamsOf("SELECT * FROM t WHERE a = @a AND b = @b AND c = 'x@y.z' OR a = @a"));
        Assert.True(LocalDb.IsValidCustomName("by_title2"));
        Assert.False(LocalDb.IsValidCustomName("2nd"));
        // A name of 41 characters is too long; as the line above shows, a name must also not start
        // with a digit.
        Assert.False(LocalDb.IsValidCustomName("a" + new string('b', 40)));
        Assert.True(LocalDb.IsBuiltIn("databases"));
    }

    [Fact]
    public async Task ValuesAreBoundNotPasted()
    {
        var d = new DbSource { Name = "t", Kind = "sqlite", File = Path.Combine(Temp.Folder(), "t.sqlite") };
        // CreateSqlite returns null on success.
        Assert.Null(LocalDb.CreateSqlite(d.File));
        // OwnerSqlAsync runs statements that the query checks would refuse, such as CREATE TABLE.
        Assert.True((await LocalDb.OwnerSqlAsync(d, "CREATE TABLE notes (id INTEGER PRIMARY KEY, title TEXT)")).ok);
        Assert.True((await LocalDb.OwnerSqlAsync(d, "INSERT INTO notes (title) VALUES ('milk')")).ok);
        d.CustomQueries.Add(new CustomQuery { Name = "bytitle", Sql = "SELECT id FROM notes WHERE title = @t" });
        d.CustomQueries.Add(new CustomQuery { Name = "byid", Sql = "SELECT title FROM notes WHERE id = @id" });
        d.CustomQueries.Add(new CustomQuery { Name = "addnote", Sql = "INSERT INTO notes (title) VALUES (@t)", Write = true });
        // A statement that no longer passes the checks (the file was edited by hand) is not offered.
        d.CustomQueries.Add(new CustomQuery { Name = "sneaky", Sql = "SELECT 1; DELETE FROM notes" });

        // Ask pulls the rows array out of the answer, so the assertions can compare JSON directly.
        async Task<(bool ok, JsonArray? rows, string? error)> Ask(string query, JsonObject values)
        {
            var (ok, answer, error) = await LocalDb.RunAsync(d, query, values);
            return (ok, answer?["rows"] as JsonArray, error);
        }

        Assert.Single((await Ask("bytitle", new() { ["t"] = "milk" })).rows!);
        // A number parsed from JSON binds as well as a string, and each row comes back as an array
        // of column values.
        Assert.Equal("[[\"milk\"]]", (await Ask("byid", JsonNode.Parse("{\"id\": 1}")!.AsObject())).rows!.ToJsonString());
        // A value meant to break out of the quotes is bound as data: the query succeeds and
        // matches nothing.
        var quoted = await Ask("bytitle", new() { ["t"] = "x' OR '1'='1" });
        Assert.True(quoted.ok);
        Assert.Empty(quoted.rows!);
        // For a reading query, an empty value counts as missing.
        Assert.Equal("The query needs a value for \"t\".", (await Ask("bytitle", new() { ["t"] = "" })).error);
        Assert.Equal("\"x\" is not a value this query takes.", (await Ask("bytitle", new() { ["t"] = "milk", ["x"] = "1" })).error);
        // Only a writing query takes an empty value.
        var added = await Ask("addnote", new() { ["t"] = "" });
        // A writing query answers with a row of numbers instead of table rows, here [[1,2]] after
        // the single insert.
        Assert.Equal("[[1,2]]", added.rows!.ToJsonString());

        // The built-in first_rows checks its table name, so a quote followed by a comment is
        // refused.
        Assert.StartsWith("\"table\" must be a plain name", (await Ask("first_rows", new() { ["table"] = "notes\" --" })).error);
        // Both rows are returned: milk and the empty title that addnote just inserted.
        Assert.Equal(2, (await Ask("first_rows", new() { ["table"] = "notes" })).rows!.Count);
        Assert.Equal("That query is not offered.", (await Ask("sneaky", new())).error);
    }

    [Fact]
    public void CleanName()
    {
        // Cleaning trims the name, lowercases it, turns spaces into underscores, keeps inner
        // hyphens and drops leading ones.
        Assert.Equal("my_db-1", DbSource.CleanName("  My DB-1 "));
        Assert.Equal("x", DbSource.CleanName("--x"));
        // Non-ASCII letters and punctuation are dropped: "Café!" becomes "caf".
        Assert.Equal("caf", DbSource.CleanName("Café!"));
        Assert.Equal("", DbSource.CleanName("!!!"));
        // The result is capped at 39 characters.
        Assert.Equal(39, DbSource.CleanName(new string('a', 50)).Length);
    }

    [Fact]
    public void OldSingleSourceFileIsRead()
    {
        var dir = Temp.Folder();
        // A folder with no settings file loads as an empty source list.
        Assert.Empty(DbSettings.Load(dir).Sources!);
        // An untouched XAMPP row of the old version is not a database to show.
        File.WriteAllText(DbSettings.FilePath(dir), """{"Name":"xampp","Host":"127.0.0.1","Port":3306,"User":"root","Enabled":false}""");
        Assert.Empty(DbSettings.Load(dir).Sources!);

        // The old format keeps one source's fields at the top level, with no Kind field.
        File.WriteAllText(DbSettings.FilePath(dir), """
            {"Name":"shop","Host":"10.0.0.5","Port":3307,"User":"web","PasswordProtected":"","Enabled":true,
             "CustomQueries":[{"Name":"recent","Description":"","Sql":"SELECT 1","Write":false}]}
            """);
        var s = DbSettings.Load(dir);
        var d = Assert.Single(s.Sources!);
        // The old single source is read as a mysql source, with its host, port, user and enabled
        // flag kept.
        Assert.Equal(("shop", "mysql", "10.0.0.5", 3307, "web", true), (d.Name, d.Kind, d.Host, d.Port, d.User, d.Enabled));
        Assert.Equal("recent", Assert.Single(d.CustomQueries).Name);

        // Saved again, it keeps the source in the new list and the old fields for the old version.
        s.Save(dir);
        // The saved file holds both the new Sources array and the old top-level fields.
        var saved = JsonNode.Parse(File.ReadAllText(DbSettings.FilePath(dir)))!;
        Assert.Equal("shop", (string?)saved["Sources"]![0]!["Name"]);
        Assert.Equal("shop", (string?)saved["Name"]);
        // Reloading a file in this dual form still gives one source, not two.
        Assert.Single(DbSettings.Load(dir).Sources!);
    }
}
