using System.Runtime.InteropServices;

namespace BelteZa;

/// <summary>
/// Plain text on the Windows clipboard through the Win32 calls. WinUI's Clipboard answers
/// asynchronously and fails while another program holds the clipboard; these calls are
/// immediate and wait a moment for the other program instead.
/// </summary>
public static class ClipboardText
{
    const uint CF_UNICODETEXT = 13, GMEM_MOVEABLE = 2;

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern bool EmptyClipboard();
    [DllImport("user32.dll")] static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetClipboardData(uint format, nint data);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] static extern nint GlobalFree(nint mem);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint mem);

    /// <summary>The clipboard's text, or null when it holds none (or cannot be opened).</summary>
    public static string? Get(nint hwnd)
    {
        if (!Open(hwnd)) return null;
        try
        {
            var data = GetClipboardData(CF_UNICODETEXT);
            if (data == 0) return null;
            var p = GlobalLock(data);
            if (p == 0) return null;
            try { return Marshal.PtrToStringUni(p) is { Length: > 0 } text ? text : null; }
            finally { GlobalUnlock(data); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Puts the text on the clipboard. Returns the problem, or null when it worked.</summary>
    public static string? Set(nint hwnd, string text)
    {
        if (!Open(hwnd)) return "The clipboard is busy in another program (error " + Marshal.GetLastWin32Error() + ").";
        try
        {
            EmptyClipboard();
            var bytes = (text.Length + 1) * 2;
            var mem = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes);
            if (mem == 0) return "No memory for the clipboard.";
            var p = GlobalLock(mem);
            if (p == 0) { GlobalFree(mem); return "No memory for the clipboard."; }
            Marshal.Copy(text.ToCharArray(), 0, p, text.Length);
            Marshal.WriteInt16(p, text.Length * 2, 0);
            GlobalUnlock(mem);
            // Once SetClipboardData takes the memory, Windows owns it; only a refusal leaves it ours.
            if (SetClipboardData(CF_UNICODETEXT, mem) != 0) return null;
            var error = Marshal.GetLastWin32Error();
            GlobalFree(mem);
            return "Windows did not take the text (error " + error + ").";
        }
        finally { CloseClipboard(); }
    }

    // Another program may hold the clipboard for a moment: a few tries, 20 ms apart.
    static bool Open(nint hwnd)
    {
        for (var i = 0; i < 10; i++)
        {
            if (OpenClipboard(hwnd)) return true;
            Thread.Sleep(20);
        }
        return false;
    }
}
