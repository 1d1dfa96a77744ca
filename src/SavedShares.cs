using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BelteZa;

// A shared link kept on this computer so it can be found again after a restart.
public sealed record SavedShare(string Code, string Kind, string Path, string Title, bool Writable);

/// <summary>This computer's saved shared links.</summary>
public static class SavedShares
{
    /// <summary>
    /// The file is per user, under local application data.
    /// </summary>
    private static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteZa", "shares.json");
    /// <summary>
    /// This serialises file reads and writes within this process.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>Everything saved, or an empty list.</summary>
    public static List<SavedShare> Load() => Load(out _);

    /// <summary>
    /// unreadable is set when the file is there but could not be read (locked, say), so Add does
    /// not write it over with the new share alone.
    /// </summary>
    private static List<SavedShare> Load(out bool unreadable)
    {
        unreadable = false;
        lock (Lock)
        {
            try
            {
                if (!File.Exists(FilePath)) return new();
                // A missing, unreadable or malformed file, or a JSON null, gives an empty list.
                return JsonSerializer.Deserialize<List<SavedShare>>(File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { unreadable = true; return new(); }
            catch { return new(); }
        }
    }

    private static void Save(List<SavedShare> all)
    {
        lock (Lock)
        {
            try
            {
                // This creates the folder on the first save.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
            catch { /* a share you cannot resume is not fatal: it still works now */ }
        }
    }

    /// <summary>Remember one, replacing any with the same code.</summary>
    public static void Add(SavedShare s)
    {
        // The read and the write are one step under the lock, so a change made between them by
        // another thread is not lost.
        lock (Lock)
        {
            var all = Load(out var unreadable);
            if (unreadable) return;
            // Codes stay unique; re-adding a code moves it to the end.
            all.RemoveAll(x => x.Code == s.Code);
            all.Add(s);
            Save(all);
        }
    }

    /// <summary>Forget the given codes.</summary>
    public static void Forget(IEnumerable<string> codes)
    {
        var drop = codes.ToHashSet();
        lock (Lock)
        {
            var all = Load();
            // The file is rewritten only if something was removed, so no codes or no matches
            // means no write.
            if (all.RemoveAll(x => drop.Contains(x.Code)) > 0) Save(all);
        }
    }
}
