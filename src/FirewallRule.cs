using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BelteZa;

/// <summary>
/// Windows only. Opens and closes the direct-access port in Windows Firewall and checks whether
/// the firewall lets BelteZa itself through.
///
/// Changes run elevated through netsh. The exit code does not tell whether the user approved,
/// so every change is checked against the firewall afterwards.
/// </summary>
public static class FirewallRule
{
    public const string Name = "BelteZa direct access";
    public const string IceName = "BelteZa visitor access";

    public const string ProgramRuleName = "BelteZa connections";

    // Runs netsh, either elevated or with its output read back.
    static (int code, string output) Netsh(string args, bool elevated)
    {
        // Shared by the read-only checks and by Close; only the read-only path gets its output
        // back.
        var psi = new ProcessStartInfo("netsh", args)
        {
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        // Verb "runas" needs the shell to start the process, and a shell-started process cannot
        // have its output redirected, so the elevated path always returns empty output.
        if (elevated)
        {
            psi.UseShellExecute = true;
            psi.Verb = "runas";
        }
        else
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
        }

        using var p = Process.Start(psi)!;
        // The output is read to the end before waiting, so netsh never stalls on a full pipe.
        string output = elevated ? "" : p.StandardOutput.ReadToEnd();
        p.WaitForExit(15000);

        // After the 15 second wait a process still running gives -1; it is left running, not
        // killed.
        return (p.HasExited ? p.ExitCode : -1, output);
    }

    /// <summary>
    /// Is there an enabled allow rule with this name for the port?
    /// </summary>
    public static bool IsOpen(int port, string name = Name)
    {
        try
        {
            // The rule name is quoted; the checks below match the English field labels of the
            // verbose listing.
            var (code, text) = Netsh($"advfirewall firewall show rule name=\"{name}\" verbose", false);

            return code == 0
                && text.Contains("LocalPort:")
                // The rule's whole port, so 80 is not found in a rule for 8080.
                && Field(text, "LocalPort") == port.ToString()
                && text.Contains("Allow")
                && text.Contains("Enabled:")
                // a disabled rule is as good as missing
                && !text.Contains("Enabled:                             No");
        }
        catch
        {
            // Any failure to run or read netsh counts as closed.
            return false;
        }
    }

    /// <summary>
    /// Opens the port. Returns what went wrong, or null when netsh confirmed the rule is there.
    /// </summary>
    public static string? Open(int port, string name = Name, string protocol = "TCP")
    {
        // both values end up in an elevated command line
        if ((name ?? "").Contains('"') || !Regex.IsMatch(protocol ?? "", "^[A-Za-z0-9]+$"))
            return "The firewall rule name or protocol is not valid.";

        try
        {
            // delete first, then add; the elevated window stays hidden
            string cmd =
                $"/c netsh advfirewall firewall delete rule name=\"{name}\" " +
                $"& netsh advfirewall firewall add rule name=\"{name}\" dir=in action=allow " +
                $"protocol={protocol} localport={port} profile=any";

            // Both commands go through one cmd process so the user sees a single approval prompt.
            var psi = new ProcessStartInfo("cmd", cmd)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi)!;
            p.WaitForExit(20000);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // UAC was refused, nothing was changed.
            return "Windows did not get your approval, so the firewall was not changed.";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        // The exit code says nothing about whether the user approved, so ask the firewall
        // itself.
        return IsOpen(port, name!) ? null
            : "The firewall rule could not be added. Run the program as administrator and try again.";
    }

    // Pulls one `name:  value` line out of a verbose rule block.
    static string? Field(string block, string name)
    {
        // The name goes into the pattern as it stands, so it must be a plain word. Multiline makes
        // ^ and $ match each line, and the lazy group drops trailing spaces and \r.
        var m = Regex.Match(block, @"^" + name + @":\s*(.+?)\s*$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    static bool SamePath(string a, string b)
    {
        try
        {
            // Only the rule's path has its variables expanded, so %ProgramFiles% in a rule can
            // match the real path. Windows paths compare without regard to case.
            return string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(a)), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Does Windows Firewall block BelteZa, or has it no rule that lets it in?
    ///
    /// Only enabled inbound rules for this file that apply to the current profile count.
    /// Returns a message, or null when all is well or the firewall could not be read.
    /// </summary>
    public static string? ProgramProblem(string exe)
    {
        try
        {
            var (stateCode, stateText) = Netsh("advfirewall show currentprofile state", false);
            if (stateCode != 0 || !stateText.Contains("State"))
                return null;   // if we cannot ask, do not claim something is wrong

            // A firewall that is switched off drops nothing.
            if (!Regex.IsMatch(stateText, @"State\s+ON", RegexOptions.IgnoreCase))
                return null;

            // This is empty when no profile line matches, and then the profile filter below lets
            // every rule through.
            var profileName = Regex.Match(stateText, @"^(Domain|Private|Public) Profile",
                RegexOptions.Multiline).Groups[1].Value;

            var (code, rules) = Netsh("advfirewall firewall show rule name=all dir=in verbose", false);
            if (code != 0 || !rules.Contains("Program:"))
                return null;   // answer unavailable, do not claim something is wrong

            bool allowed = false;
            bool blocked = false;
            // The verbose listing separates rules with blank lines, so each piece is one rule.
            foreach (var block in Regex.Split(rules, @"\r?\n\s*\r?\n"))
            {
                var program = Field(block, "Program");
                if (program is null || !SamePath(program, exe)) continue;
                if (!string.Equals(Field(block, "Enabled"), "Yes", StringComparison.OrdinalIgnoreCase)) continue;

                // A rule without a Profiles line is taken to apply everywhere.
                var profiles = Field(block, "Profiles") ?? "Any";
                if (profileName.Length > 0
                    && !profiles.Contains("Any", StringComparison.OrdinalIgnoreCase)
                    && !profiles.Contains(profileName, StringComparison.OrdinalIgnoreCase)) continue;

                // A block anywhere wins over any allow, whatever order the rules are listed in.
                var action = Field(block, "Action");
                var protocol = Field(block, "Protocol") ?? "Any";
                if (string.Equals(action, "Block", StringComparison.OrdinalIgnoreCase))
                    blocked = true;
                else if (string.Equals(action, "Allow", StringComparison.OrdinalIgnoreCase)
                    && (protocol.Equals("Any", StringComparison.OrdinalIgnoreCase)
                        || protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase)))
                    allowed = true;
            }

            // A block under any protocol is fatal, and a TCP-only allow does not save us.
            if (blocked)
                return "Windows Firewall blocks BelteZa, so people on some networks cannot connect to your links directly.";
            if (!allowed)
                return "Windows Firewall has no permission for BelteZa, so people on some networks cannot connect to your links directly.";
            return null;
        }
        catch
        {
            // Wrong answer is worse than none. netsh missing, locale unparseable – stay quiet.
            return null;
        }
    }

    /// <summary>
    /// Asks for Windows' approval, deletes every inbound rule for the program and adds one
    /// that allows it on every profile and protocol.
    /// </summary>
    public static string? FixProgram(string exe)
    {
        try
        {
            // This removes every inbound rule for the file, block rules included, before adding
            // the one allow rule.
            string cmd =
                $"/c netsh advfirewall firewall delete rule name=all dir=in program=\"{exe}\" " +
                $"& netsh advfirewall firewall add rule name=\"{ProgramRuleName}\" dir=in action=allow " +
                $"program=\"{exe}\" protocol=any profile=any enable=yes";

            var psi = new ProcessStartInfo("cmd", cmd)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi)!;
            p.WaitForExit(20000);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "Windows did not get your approval, so nothing was changed.";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        // The exit code says nothing about whether the user approved, so ask back.
        return ProgramProblem(exe) is null ? null
            : "The firewall could not be changed. Try again, or run BelteZa as administrator once.";
    }

    /// <summary>
    /// Runs elevated with no check afterwards; a refused prompt or any other failure is swallowed.
    /// </summary>
    public static void Close(string name = Name)
    {
        try
        {
            Netsh($"advfirewall firewall delete rule name=\"{name}\"", true);
        }
        catch { }
    }
}
