/*
 * Holds the file-storage settings that live in files.json, next to the file DbSettings.FilePath
 * points to, and works out per-space quotas that fall back to a shared default. Load returns
 * defaults if the file is missing or unreadable, and Save writes a temporary file that it then
 * moves into place.
 */
using System.Text.Json;

namespace BelteZa;

public sealed class FileSettings
{
    public bool Enabled { get; set; } = false;

    public string Name { get; set; } = "files";

    public string Root { get; set; } = "";

    public int DefaultQuotaMB { get; set; } = 500;

    // The largest single file, in MB.
    public int MaxFileMB { get; set; } = 8;

    public List<FileSpace> Spaces { get; set; } = new();

    public static string FilePath(string? folder = null)
        => Path.Combine(Path.GetDirectoryName(DbSettings.FilePath(folder))!, "files.json");

    public static FileSettings Load(string? folder = null)
    {
        try
        {
            // A JSON body of null deserializes to null, so it also falls back to defaults.
            return JsonSerializer.Deserialize<FileSettings>(File.ReadAllText(FilePath(folder))) ?? new();
        }
        catch (Exception)
        {
            return new FileSettings();
        }
    }

    public void Save(string? folder = null)
    {
        string path = FilePath(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The old files.json is replaced only after the new text is fully written.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
    }

    // The space's own quota when it is above 0, otherwise DefaultQuotaMB.
    public int QuotaOf(string spaceId)
    {
        // If space ids repeat, the first match wins.
        var s = Spaces.FirstOrDefault(x => x.Id == spaceId);
        // For example, QuotaMB 0 or a negative value gives 500 under the default settings.
        return s is not null && s.QuotaMB > 0 ? s.QuotaMB : DefaultQuotaMB;
    }
}

public sealed class FileSpace
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public int QuotaMB { get; set; } = 0;           // 0 = DefaultQuotaMB
}
