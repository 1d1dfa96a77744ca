using System;
using System.Collections.Generic;
using System.IO;

namespace BelteZa;

// One remote source to pull from. A record, so the app can copy it with one field changed
// (`src with { Enabled = false }`).
public sealed record PullSource
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Key { get; set; } = "";
    public string Folder { get; set; } = "";
    public bool Enabled { get; set; } = true;

    /// <summary>The key PullService runs and reports this source under.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Id => PullService.Id(this);
}

// The persisted list of remote sources, kept in pull.json.
public sealed class PullSettings
{
    public List<PullSource> Sources { get; set; } = new();

    /// <summary>
    /// When BELTEZA_DATA is set, it replaces the whole folder, so pull.json sits directly inside
    /// it.
    /// </summary>
    public static string FilePath() => Path.Combine(
        Environment.GetEnvironmentVariable("BELTEZA_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteZa"),
        "pull.json");

    public static PullSettings Load()
    {
        // A missing, unreadable or malformed file yields empty settings, and the next Save then
        // overwrites it.
        try
        {
            var json = File.ReadAllText(FilePath());
            // A file holding only null deserializes to null.
            return System.Text.Json.JsonSerializer.Deserialize<PullSettings>(json) ?? new PullSettings();
        }
        catch (Exception) { return new PullSettings(); }
    }

    public void Save()
    {
        var path = FilePath();
        // WriteAllText fails unless the folder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
