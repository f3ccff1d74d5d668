using System.Text.Json;
using Galvilia.Core.BreezeWhisper;
using Segment = Galvilia.Core.BreezeWhisper.BreezeWhisperContract.Segment;

namespace Galvilia.Core.CloudTranscription;

/// <summary>
/// Reads ElevenLabs' speech-to-text reply: <c>{language_code, text, words:[{text, start, end, type}]}</c>, where
/// <c>type</c> is <c>word</c>, <c>spacing</c> or <c>audio_event</c> and the language is a three-letter code.
/// </summary>
public static class ElevenLabsResponse
{
    public sealed record Word(string Text, double Start, double End, string Type);

    public sealed record Parsed(string? Language, IReadOnlyList<Word> Words);

    /// <summary>A segment ends after a sentence ender, before a pause this long, or once it runs this long.</summary>
    const double MaxPauseSeconds = 1.0;
    const double MaxSegmentSeconds = 10.0;

    /// <summary>The reply's language and words; null when the body is not a reply with a word list.</summary>
    public static Parsed? Parse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("words", out var words)
                || words.ValueKind != JsonValueKind.Array)
                return null;
            var list = new List<Word>();
            foreach (var w in words.EnumerateArray())
            {
                if (w.ValueKind != JsonValueKind.Object) return null;
                list.Add(new Word(
                    Str(w, "text") ?? "",
                    w.TryGetProperty("start", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetDouble() : 0,
                    w.TryGetProperty("end", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0,
                    Str(w, "type") ?? "word"));
            }
            return new Parsed(Str(root, "language_code"), list);
        }
        catch (JsonException) { return null; }

        static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>The two-letter code the rest of the program uses ("zho" → "zh", "yue" stays "yue"); unknown codes
    /// come back lower-cased as they are, and a missing one as "".</summary>
    public static string NormalizeLanguage(string? code)
    {
        var c = (code ?? "").Trim().ToLowerInvariant();
        return ThreeLetter.TryGetValue(c, out var two) ? two : c;
    }

    static readonly Dictionary<string, string> ThreeLetter = new()
    {
        ["zho"] = "zh", ["chi"] = "zh", ["cmn"] = "zh", ["eng"] = "en", ["jpn"] = "ja", ["kor"] = "ko",
        ["spa"] = "es", ["fra"] = "fr", ["fre"] = "fr", ["deu"] = "de", ["ger"] = "de", ["por"] = "pt",
        ["rus"] = "ru", ["ara"] = "ar", ["hin"] = "hi", ["ind"] = "id", ["vie"] = "vi", ["ita"] = "it",
        ["tur"] = "tr", ["pol"] = "pl", ["nld"] = "nl", ["dut"] = "nl", ["tha"] = "th", ["swe"] = "sv",
    };

    /// <summary>
    /// Groups the words into segments on the video's time line (shifted by <paramref name="offsetSeconds"/>), each
    /// with its word timings. Spacing entries join the words; audio events are left out.
    /// </summary>
    public static IEnumerable<Segment> ToSegments(IReadOnlyList<Word> words, double offsetSeconds, string language)
    {
        var text = new System.Text.StringBuilder();
        var timings = new List<BreezeWhisperContract.WordTiming>();
        foreach (var w in words)
        {
            if (w.Type == "audio_event") continue;
            if (w.Type == "spacing")
            {
                if (timings.Count > 0) text.Append(w.Text);
                continue;
            }
            if (timings.Count > 0 && (w.Start + offsetSeconds - timings[^1].End > MaxPauseSeconds
                                      || w.End + offsetSeconds - timings[0].Start > MaxSegmentSeconds))
                yield return Flush();
            text.Append(w.Text);
            timings.Add(new BreezeWhisperContract.WordTiming(w.Start + offsetSeconds, Math.Max(w.Start, w.End) + offsetSeconds, w.Text));
            if (w.Text.TrimEnd().Length > 0 && ".!?。！？".Contains(w.Text.TrimEnd()[^1])) yield return Flush();
        }
        if (timings.Count > 0) yield return Flush();

        Segment Flush()
        {
            var segment = new Segment
            {
                Start = timings[0].Start, End = timings[^1].End, Text = text.ToString().Trim(),
                Language = language, Words = [.. timings],
            };
            text.Clear();
            timings.Clear();
            return segment;
        }
    }
}
