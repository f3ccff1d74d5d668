using System.Diagnostics;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// Hy-MT2 translation. Subtitle lines are grouped into ||| requests, with the response validated
/// line by line and a joined re-split as the fallback.
/// </summary>
public sealed class HyMT2Translator
{
    private readonly Func<string, int, CancellationToken, Task<string>> complete;

    public HyMT2Translator(Func<string, int, CancellationToken, Task<string>> complete)
    {
        this.complete = complete;
        MaxConcurrentGroups = 4;
    }

    /// <summary>Throughput bookkeeping; defaults to no-op.</summary>
    public Action<int, TimeSpan>? BatchFinished { get; init; }
    /// <summary>Balanced group requests in flight at once.</summary>
    public int MaxConcurrentGroups { get; init; }

    public Action<string>? Log { get; set; }

    public bool IsBusy => Volatile.Read(ref active) > 0;

    private int active;

    /// <param name="texts">Source lines, timing markers stripped. Each is one subtitle event.</param>
    /// <param name="targetCode">Hy-MT2's own language code ("zh-TW", "ja", ...), as HyMT2LanguageMap gives it.</param>
    public async Task<string[]> TranslateBatchAsync(
        IReadOnlyList<string> texts, string targetCode, CancellationToken ct)
    {
        var result = new string[texts.Count];
        if (texts.Count == 0) return result;

        // The busy counter goes up only after the empty-input return, so an empty batch never
        // marks the translator busy.
        Interlocked.Increment(ref active);
        var batchClock = Stopwatch.StartNew();
        try
        {
            var groups = SubtitleGrouping.Groups(texts, "|||");
            int merged = 0, reSplit = 0, failed = 0;

            // Bounded concurrency: extra group tasks queue at the semaphore instead of at the server.
            using var slots = new SemaphoreSlim(MaxConcurrentGroups);
            async Task DoGroup(List<int> g)
            {
                await slots.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // The token is checked again after a slot is granted, so a group waiting in
                    // the queue does not start a request after cancellation.
                    ct.ThrowIfCancellationRequested();
                    // A lone blank line is copied through unchanged rather than sent to the model.
                    if (g.Count == 1 && string.IsNullOrWhiteSpace(texts[g[0]]))
                    {
                        result[g[0]] = texts[g[0]];
                        return;
                    }
                    if (g.Count == 1)
                    {
                        result[g[0]] = await TranslateOneAsync(texts[g[0]], targetCode, ct).ConfigureAwait(false);
                        return;
                    }
                    var source = g.Select(i => texts[i]).ToList();
                    var translated = await TranslateGroupAsync(source, targetCode, ct).ConfigureAwait(false);
                    if (translated is not null)
                    {
                        // Counters are shared by concurrent group tasks, so they are only changed
                        // through Interlocked.
                        Interlocked.Increment(ref merged);
                        for (int k = 0; k < g.Count; k++) result[g[k]] = translated[k];
                        return;
                    }
                    // Fallback: the group is sent as one joined line and then split back across
                    // the source lines, so a group that fails to merge can still fill every slot.
                    var joined = await TranslateOneAsync(SubtitleGrouping.NaturalJoin(source), targetCode, ct).ConfigureAwait(false);
                    if (joined is not null)
                    {
                        Interlocked.Increment(ref reSplit);
                        var parts = SubtitleGrouping.Redistribute(joined, source);
                        for (int k = 0; k < g.Count; k++) result[g[k]] = parts[k];
                        return;
                    }
                    // When both attempts fail, these slots stay null in the result; only the
                    // counter records it.
                    Interlocked.Increment(ref failed);
                }
                finally
                {
                    slots.Release();
                }
            }

            // Every group is started at once; the semaphore, not this line, limits how many reach
            // the model together.
            await Task.WhenAll(groups.Select(DoGroup).ToList()).ConfigureAwait(false);

            // Safety net: split-padding and collapsed anchors can push a boundary comma onto the next line.
            int stripped = 0;
            for (int i = 0; i < result.Length; i++)
            {
                // This runs after every group has finished, because the cleanup compares each
                // result with its own source line.
                var (cleaned, changed) = HyMT2Prompt.StripCarriedPunctuation(texts[i], result[i]);
                if (changed) { result[i] = cleaned; stripped++; }
            }

            Log?.Invoke($"Hy-MT2 {texts.Count} lines -> {groups.Count} groups (merged {merged} / re-split {reSplit} / failed {failed})"
                        + (stripped > 0 ? $"; removed carried-over leading punctuation on {stripped}" : ""));
            return result;
        }
        finally
        {
            Interlocked.Decrement(ref active);
            // A cancelled batch is left out of throughput reporting, so partial runs do not skew
            // the rate.
            if (!ct.IsCancellationRequested)
                BatchFinished?.Invoke(texts.Count, batchClock.Elapsed);
        }
    }

    /// <summary>One bracket-free line, for ASR live. Null when no prompt can be built for the line.</summary>
    public async Task<string?> TranslateOneAsync(string text, string targetCode, CancellationToken ct)
    {
        var prompt = HyMT2Prompt.Single(text, targetCode);
        if (prompt is null) return null;
        return await complete(prompt, 512, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One ||| group. Null when the model split into the wrong number of lines, returned a blank, or
    /// echoed a multi-word line as punctuation — that last one would land in the file as a broken cue.
    /// </summary>
    public async Task<List<string>?> TranslateGroupAsync(
        IReadOnlyList<string> texts, string targetCode, CancellationToken ct)
    {
        // A single line is not a group; the caller handles that case with TranslateOneAsync.
        if (texts.Count <= 1) return null;
        var prompt = HyMT2Prompt.Merged(string.Join(" ||| ", texts), targetCode, texts.Count);
        if (prompt is null) return null;
        var raw = await complete(prompt, 1024, ct).ConfigureAwait(false);
        if (raw is null) return null;
        var parts = raw.Split("|||").Select(p => p.Trim()).ToList();
        // A wrong number of ||| pieces means the lines cannot be matched to their sources, so the
        // whole group is rejected.
        if (parts.Count != texts.Count) return null;
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].Length == 0 || !SubtitleGrouping.HasContent(parts[i])) return null;
            // A source line of 8 or more characters that comes back as 2 or fewer is treated as a
            // failed split, not a real translation.
            if (texts[i].Trim().Length >= 8 && parts[i].Length <= 2) return null;
        }
        return parts;
    }

    /// <summary>The one Hy-MT2 the app runs.</summary>
    public static HyMT2Translator Shared { get; } = new((prompt, max, ct) => LlamaServerHost.Shared.CompleteAsync(prompt, max, ct))
    {
        BatchFinished = (lines, elapsed) => LlamaServerHost.Shared.ReportBatch(lines, elapsed)
    };
}
