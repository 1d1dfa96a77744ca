using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.IO;
using System.Text.Json;
using Windows.UI;

namespace BelteZa;

// One shared link or file.
public sealed record LinkRow(string Url, string Detail, string Code, bool Unsafe = false, int Port = 0, bool Paused = false, bool IsFile = false, string Path = "/", bool IsFolder = false)
{
    /// <summary>Settable, so the link settings dialog can mark the row as soon as the website
    /// agrees, before the next poll rebuilds the list.</summary>
    public bool Unsafe { get; set; } = Unsafe;
    public string Glyph => IsFile ? "\uE8A5" : "\uE71B";
    /// <summary>
    /// Only links can be edited. File rows always report false.
    /// </summary>
    public bool CanEdit => !IsFile;
    public string Kind => IsFile ? "File" : "Link";
    public Visibility UnsafeVisibility => Unsafe ? Visibility.Visible : Visibility.Collapsed;
    public string PauseText => Paused ? "Resume" : "Pause";
    /// <summary>
    /// Depends only on IsFolder, not on IsFile.
    /// </summary>
    public Visibility ActivityVisibility => IsFolder ? Visibility.Visible : Visibility.Collapsed;
}
