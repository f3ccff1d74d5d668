/*
 * Holds one conversion's status, output and log paths, encoder used, and localized messages.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>Result of one conversion attempt.</summary>
public sealed record ConvertOutcome(
    ConvertStatus Status,
    string? OutputPath,
    LocText UserMessage,
    LocText? Detail,
    string? LogPath,
    string? EncoderUsed,
    IReadOnlyList<LocText> Notes)
{
    /// <summary>
    /// Not a positional parameter, so it stays None unless set by an initializer.
    /// </summary>
    public ConvertErrorKind ErrorKind { get; init; } = ConvertErrorKind.None;
}
