using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

public sealed partial class BatchSubtitleManager
{
    /// <summary>
    /// How one sibling SRT would go through preparation, read the way PrepareOneAsync reads it: its
    /// characters after the before-translation split, whether the language check would skip it, and
    /// whether a local script conversion takes the place of the translation. Null when the file can't
    /// be read or parsed. Kept per file and per the style choices that change the answer, stamped with
    /// the file's write time, so a file written since is read again.
    /// </summary>
    private EstimateEntry? EstimateOne(string siblingSrt, BatchLayout layout, BatchStyle style, BatchServices services)
    {
        var maxChars = style.SplitTiming == BatchSplitTiming.BeforeTranslation ? layout.MaxCharsPerCue : null;
        var key = string.Join('|', siblingSrt, maxChars, style.TargetLanguageName, style.ScriptMode, style.Provider);
        try
        {
            var modified = File.GetLastWriteTimeUtc(siblingSrt);
            lock (estimateCache)
                if (estimateCache.TryGetValue(key, out var hit) && hit.SampledAt == modified) return hit.Entry;

            IEnumerable<SrtCue> cues = SrtParser.Parse(SubtitleTextFile.ReadAllText(siblingSrt).Text);
            if (maxChars is int max) cues = cues.SelectMany(c => SentenceSplitter.ForceSplitByLength(c, max));
            var texts = cues.Select(c => c.Text).ToList();
            var entry = new EstimateEntry(
                texts.Sum(CueText.Count),
                SubtitleLanguageDetector.SkipNote(texts, style.TargetLanguageName, services.Language) != null,
                ChineseScriptConversion.DirectionFor(texts, style.TargetLanguageName) != null
                    && ChineseScriptConversion.UsesLocalConversion(style.ScriptMode, style.Provider));
            lock (estimateCache) estimateCache[key] = (modified, entry);
            return entry;
        }
        catch (Exception ex) when (ex is SrtParseException or IOException or UnauthorizedAccessException) { return null; }
    }
}
