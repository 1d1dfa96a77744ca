/*
 * Keeps the list of database connections in databases.json, with each password encrypted for the
 * current Windows user through DPAPI. DbSettings holds flat top-level fields for one MySQL source
 * next to an optional Sources list. Load builds Sources from those flat fields when the list is
 * absent, and Save copies the first MySQL source back into them before writing. Callers reach a
 * source through Find or Primary, and DbSource turns a MySQL entry into a connector connection
 * string.
 */
using System.Data.Common;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MySqlConnector;

namespace BelteZa;

// the settings file from v1.0.0.3 holds just this object, so it is read as the first source
public sealed class DbSettings
{
    public string Name { get; set; } = "xampp";
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "root";
    public string PasswordProtected { get; set; } = "";
    public List<CustomQuery> CustomQueries { get; set; } = new();
    public string ConnectionMode { get; set; } = "auto";

    public bool LongPoll { get; set; } = true;
    public bool P2pOff { get; set; } = false;

    public int DirectPort { get; set; } = 8477;
    public string DirectKey { get; set; } = "";
    public List<string> DirectAllow { get; set; } = new();

    public List<DbSource>? Sources { get; set; }
    public bool Enabled { get; set; } = false;

    [JsonIgnore] public bool DirectEnabled
    {
        get => ConnectionMode != "standard";
        // Turning this on keeps the current mode unless it is "standard", which becomes "direct",
        // so "auto" stays "auto"; turning it off always sets "standard".
        set => ConnectionMode = value ? (ConnectionMode == "standard" ? "direct" : ConnectionMode) : "standard";
    }

    [JsonIgnore] public string Password
    {
        get => DbSource.Unprotect(PasswordProtected);
        set => PasswordProtected = DbSource.Protect(value);
    }

    [JsonIgnore] public List<DbSource> Databases
    {
        // With Sources null, every read builds a new one-item list from the flat fields, so items
        // added to that list are not kept.
        get => Sources ?? new List<DbSource> { Legacy() };
    }

    private DbSource Legacy() => new()
    {
        Name = Name, Kind = "mysql", Enabled = Enabled, Host = Host, Port = Port,
        User = User, PasswordProtected = PasswordProtected, CustomQueries = CustomQueries,
    };

    [JsonIgnore] public bool AnyEnabled => Databases.Any(d => d.Enabled);
    /// <summary>
    /// Never null: the first enabled source, else the first source, else a new disabled default.
    /// </summary>
    [JsonIgnore] public DbSource Primary => Databases.FirstOrDefault(d => d.Enabled) ?? Databases.FirstOrDefault() ?? new DbSource { Enabled = false };
    public DbSource? Find(string? name)
    {
        // An empty name means the primary source, but only while it is enabled; a given name must
        // match exactly, case included, and belong to an enabled source.
        if (string.IsNullOrEmpty(name)) return Primary.Enabled ? Primary : null;
        return Databases.FirstOrDefault(d => d.Enabled && d.Name == name);
    }

    public static string FilePath(string? folder = null) => Path.Combine(DataFolder(folder), "databases.json");

    /// <summary>
    /// Order of precedence: the folder argument, then the BELTEZA_DATA environment variable, then
    /// BelteZa under local application data.
    /// </summary>
    public static string DataFolder(string? folder = null) =>
        folder ?? Environment.GetEnvironmentVariable("BELTEZA_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteZa");

    public static DbSettings Load(string? folder = null)
    {
        DbSettings s;
        // A missing file, unreadable JSON or a literal null all fall back to defaults, so loading
        // never throws.
        try { s = JsonSerializer.Deserialize<DbSettings>(File.ReadAllText(FilePath(folder))) ?? new DbSettings(); }
        catch { s = new DbSettings(); }

        if (s.Sources is null)
        {
            // one empty XAMPP row from v1.0.0.3 is not a database to show
            bool keepLegacy = File.Exists(FilePath(folder)) && (s.Enabled || s.CustomQueries.Count > 0
                || s.PasswordProtected.Length > 0 || s.Name != "xampp"
                || s.Host != "127.0.0.1" || s.Port != 3306 || s.User != "root");
            // A missing file also ends here with an empty list, because keepLegacy needs the file
            // to exist.
            s.Sources = keepLegacy ? new List<DbSource> { s.Legacy() } : new List<DbSource>();
        }
        return s;
    }

    public void Save(string? folder = null)
    {
        // mirror the first MySQL source back into the old fields
        if (Sources is not null)
        {
            var m = Sources.FirstOrDefault(d => d.Kind == "mysql");
            if (m is not null)
            {
                Enabled = m.Enabled; Name = m.Name; Host = m.Host; Port = m.Port;
                User = m.User; PasswordProtected = m.PasswordProtected;
                // Write queries stay in Sources but are left out of the flat copy.
                CustomQueries = m.CustomQueries.Where(q => !q.Write).ToList();
            }
            else Enabled = false;
        }

        string path = FilePath(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then moving it over the target means a failure part-way
        // through leaves the previous databases.json whole.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Built from the flat fields, not from Sources, so it follows whatever Load or Save last put
    /// there.
    /// </summary>
    [JsonIgnore] public string ConnectionString => Legacy().ConnectionString;
}

public sealed class DbSource
{
    public string Name { get; set; } = "xampp";
    public string Kind { get; set; } = "mysql";
    public bool Enabled { get; set; } = true;

    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "root";
    public string PasswordProtected { get; set; } = "";
    public string File { get; set; } = "";
    public List<CustomQuery> CustomQueries { get; set; } = new();

    [JsonIgnore] public bool IsSqlite => Kind == "sqlite";

    [JsonIgnore] public string Password
    {
        get => Unprotect(PasswordProtected);
        set => PasswordProtected = Protect(value);
    }

    [JsonIgnore] public string Where => IsSqlite ? File : $"{Host}:{Port} as {User}";
    [JsonIgnore] public string KindLabel => IsSqlite ? "SQLite" : "MySQL / MariaDB";

    /// <summary>How a source reads in a list: its name and its kind, e.g. "mydata  (SQLite)".</summary>
    public string DisplayName() => Name + "  (" + KindLabel + ")";

    [JsonIgnore] public string ConnectionString
    {
        get
        {
            // A 5-second connect timeout and a 10-second command timeout keep an unreachable
            // server from blocking for long.
            var b = new MySqlConnectionStringBuilder
            {
                Server = Host, Port = (uint)Port, UserID = User, Password = Password,
                ConnectionTimeout = 5, DefaultCommandTimeout = 10,
                AllowUserVariables = false, SslMode = MySqlSslMode.None,
            };
            return b.ConnectionString;
        }
    }

    public static string Unprotect(string p)
    {
        try
        {
            // Returns "" on empty input, bad Base64 or data protected under another user, so a
            // stored password can silently read back as blank.
            return p.Length == 0 ? ""
                : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p), null, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// CurrentUser scope means the saved value can be decrypted only under the same Windows
    /// account.
    /// </summary>
    public static string Protect(string v) =>
        v.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(v), null, DataProtectionScope.CurrentUser));

    // one lower-case label of letters, digits, '_' and '-', at most 39 characters
    public static string CleanName(string typed)
    {
        var lowered = typed.Trim().ToLowerInvariant().Replace(' ', '_');
        var keep = new string(lowered.Where(ch =>
            (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-').ToArray());
        // Example: "  My Db!" becomes "my_db!" and then "my_db"; "-_x" becomes "x"; input with no
        // allowed characters gives "".
        var name = keep.TrimStart('-', '_');
        return name.Length <= 39 ? name : name[..39];
    }
}

public sealed class CustomQuery
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Sql { get; set; } = "";
    public bool Write { get; set; }
}

public sealed record NamedQuery(string Name, string Description, string Sql, string[] Params, bool Write = false);
