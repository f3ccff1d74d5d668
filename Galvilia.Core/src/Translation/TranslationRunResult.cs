using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// What one translation run produced.
/// </summary>
public sealed class TranslationRunResult
{
    /// <summary>id -> (original, translation) for every cue to write back.</summary>
    public Dictionary<Guid, (string Original, string Translation)> Translated { get; }
        = new();

    public bool Cancelled { get; set; }
    public bool UsedDocumentApi { get; set; }
    /// <summary>Request count reported for the run.</summary>
    public int Requests { get; set; }
    /// <summary>Cache hits reported for the run.</summary>
    public int CacheHits { get; set; }
    /// <summary>How many lines were re-translated during the run.</summary>
    public int ToppedUp { get; set; }
    /// <summary>The script conversion resolved for the run, if any.</summary>
    public ChineseScriptConversion.Direction? ScriptConversion { get; set; }
    /// <summary>Last error text (banner). Null on full success.</summary>
    public LocText? ErrorMessage { get; set; }
    /// <summary>
    /// Raw detail that goes with ErrorMessage, kept apart from the localized banner text.
    /// </summary>
    public string? ErrorDetail { get; set; }
    /// <summary>
    /// Keeps the exception itself so callers can read its kind, not just its text.
    /// </summary>
    public TranslationException? LastError { get; set; }
    /// <summary>
    /// The number of lines left untranslated, counted apart from the error banner.
    /// </summary>
    public int FailedCount { get; set; }
}
