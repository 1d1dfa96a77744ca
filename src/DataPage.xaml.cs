using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using Windows.UI;

namespace BelteZa;

public sealed record DbQueryRow(string Name, string Description);

// Dot turns red when the text reports a failure, a problem or a refusal.
public sealed record ActivityRow(string When, string Text)
{
    /// <summary>
    /// A new brush is built on every read. Matching is a case-insensitive substring test, so
    /// "Failed" and "unfailing" both turn red.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush Dot => new Microsoft.UI.Xaml.Media.SolidColorBrush(
        Text.Contains("fail", StringComparison.OrdinalIgnoreCase)
        || Text.Contains("problem", StringComparison.OrdinalIgnoreCase)
        || Text.Contains("turned away", StringComparison.OrdinalIgnoreCase)
            ? Windows.UI.Color.FromArgb(255, 218, 54, 51) : Windows.UI.Color.FromArgb(255, 46, 196, 182));
}
