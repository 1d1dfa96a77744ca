namespace BelteZa;

/// <summary>
/// Whether a folder typed for the push websites can be used, answered within five seconds. A
/// network path whose server is gone can hang a folder call for a minute, and the question is
/// asked while a dialog waits.
/// </summary>
public static class DestinationCheck
{
    /// <summary>True when the folder is a full path that exists or could be made (the pushes make
    /// it anyway when they save the first file) within five seconds.</summary>
    public static bool ReachesIn5Seconds(string folder)
    {
        // A relative path would land beside wherever the program happened to start.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)) return false;
        var check = Task.Run(() =>
        {
            try { return Directory.CreateDirectory(folder).Exists; }
            catch { return false; }
        });
        // A check still running after five seconds is left to finish on its own.
        return check.Wait(TimeSpan.FromSeconds(5)) && check.Result;
    }
}
