/*
 * Holds one immutable row of four strings, compared by value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BelteZa;

public sealed record DbEventRow(string Mark, string When, string Query, string Text);
