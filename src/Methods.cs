using System.Text.Json.Nodes;

namespace BelteZa;

/// <summary>
/// The outcome of reaching this PC's database one way: its verdict,
/// the details, and the average answer time if one was measured.
/// </summary>
public sealed record MethodResult(
    string Key,
    string Name,
    string Level,
    string Verdict,
    string Detail,
    double? AvgMs);

/// All measured ways side by side, with an overall verdict and a suggestion.
public sealed record MethodComparison(
    IReadOnlyList<MethodResult> Methods,
    string Overall,
    string Suggestion);
