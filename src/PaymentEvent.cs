/*
 * Immutable record of one forwarded phone alert whose computed properties format the capture time,
 * the amount parsed from title and text, and a multi-line display summary.
 */
using System;

namespace WhishSync;

public sealed record PaymentEvent(
    string Id,
    string SenderUid,
    string PackageName,
    string AppName,
    string Title,
    string Text,
    long CapturedAt,
    long ReceivedAt,
    int SchemaVersion)
{
    public string Time => DateTimeOffset.FromUnixTimeMilliseconds(CapturedAt).ToLocalTime().ToString("g");
    public string Amount => AmountParser.Extract($"{Title}\n{Text}") ?? "";
    /// <summary>
    /// Set only by an initializer or with-expression; when it is null, Display prints the no-time
    /// fallback line.
    /// </summary>
    public DateTimeOffset? FirstShownAt { get; init; }
    public string Display => $"Captured on phone: {Time} • {AppName} • {Amount}\nFirst shown on this PC: {FirstShownAt?.ToLocalTime().ToString("G") ?? "No display time recorded"}\n{Title}\n{Text}\nForwarded alert — verify in Whish";
}
