using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BelteZa;

// One dashboard in the "Open:" strip. Running picks the green or amber chip colours.
public sealed record DashLinkRow(string Url, string Detail, string Glyph, string Status, bool Running)
{
    /// <summary>
    /// Alpha 40 of 255 gives a faint tint, and the foreground uses the same colour fully opaque.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush ChipBackground => new Microsoft.UI.Xaml.Media.SolidColorBrush(Running
        ? Windows.UI.Color.FromArgb(40, 46, 160, 67) : Windows.UI.Color.FromArgb(40, 210, 153, 34));
    public Microsoft.UI.Xaml.Media.Brush ChipForeground => new Microsoft.UI.Xaml.Media.SolidColorBrush(Running
        ? Windows.UI.Color.FromArgb(255, 46, 160, 67) : Windows.UI.Color.FromArgb(255, 210, 153, 34));
}
