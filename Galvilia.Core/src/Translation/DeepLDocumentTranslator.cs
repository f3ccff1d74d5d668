using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Galvilia.Core.Subtitles;
using Loc = Galvilia.Core.Localization.Loc;

namespace Galvilia.Core.Translation;

/// <summary>DeepL's <b>document-translation API</b> (async upload → poll → download). The text is
/// sent as SRT files, split into chunks under <see cref="MaxUploadBytes"/>, and the translated blocks
/// are checked against the uploaded ones before they are mapped back onto the cues.
///
/// The transport sits behind four injectable delegates (upload, status, download, delay), so the
/// polling logic and the upload validation can be tested without a network.</summary>
public sealed class DeepLDocumentTranslator {
    /// <summary>Uploads one file to translate; returns the document id plus the key that authorises
    /// every follow-up call against it.</summary>
    public delegate Task<(string DocumentId, string DocumentKey)> UploadFn(
        byte[] srt, string targetLangCode, string apiKey, string baseUrl, CancellationToken ct);

    public delegate Task<StatusResult> StatusFn(
        string documentId, string documentKey, string apiKey, string baseUrl, CancellationToken ct);

    public delegate Task<byte[]> DownloadFn(
        string documentId, string documentKey, string apiKey, string baseUrl, CancellationToken ct);

    /// <summary>
    /// Only Done and Error end polling. Queued and Translating both keep waiting.
    /// </summary>
    public enum DocumentStatus { Queued, Translating, Done, Error }

    public readonly record struct StatusResult(DocumentStatus Status, string? Message = null);

    public Action<string>? Log { get; init; }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private static readonly HashSet<string> SentenceEnders = new() { ".", "!", "?", "。", "！", "？", "…" };

    private static readonly HashSet<string> TrailingPunctuation = new() {
        "。", "，", "、", "；", "：", "！", "？", "…", "”", "’", "）", "》", "」", "』",
        ".", ",", ";", ":", "!", "?", ")"
    };

    /// <summary>Hard ceiling on a single upload body.</summary>
    public const int MaxUploadBytes = 140_000;

    private readonly TranslationEndpoints endpoints;
    private readonly UploadFn upload;
    private readonly StatusFn checkStatus;
    private readonly DownloadFn download;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly int maxPolls;
    /// <summary>
    /// This per-instance ceiling replaces MaxUploadBytes for chunking and for the check for a
    /// single cue that is too large.
    /// </summary>
    private readonly int maxUploadBytes;

    public DeepLDocumentTranslator(TranslationEndpoints? endpoints = null,
        UploadFn? upload = null,
        StatusFn? checkStatus = null,
        DownloadFn? download = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        int maxPolls = 25,
        int maxUploadBytes = MaxUploadBytes) {
        this.endpoints = endpoints ?? TranslationEndpoints.Default;
        this.upload = upload ?? DefaultUpload;
        this.checkStatus = checkStatus ?? DefaultCheckStatus;
        this.download = download ?? DefaultDownload;
        this.delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        this.maxPolls = maxPolls;
        this.maxUploadBytes = maxUploadBytes;
    }

    /// <summary>What one document-translation call came back with. <c>Success == false</c> when
    /// nothing was translated (skip, cancellation, or every chunk failed). <c>Success == true</c> can
    /// still mean <i>some</i> chunks failed: check <c>Translated.Count</c> against the input's cue count.</summary>
    public sealed class Outcome {
        /// <summary>False when nothing was translated. Otherwise check <see cref="Translated"/>.Count
        /// against the input's cue count for a (possibly chunk-degraded) partial result.</summary>
        public bool Success { get; init; }
        public string? Reason { get; init; }
        public int Chunks { get; init; }
        public int FailedChunks { get; init; }
        /// <summary>Cue id → translation for every cue DeepL filled. A chunk that failed or whose
        /// structure would not verify contributes nothing here, so its cues stay exactly as they were
        /// rather than half-applied.</summary>
        public Dictionary<Guid, string> Translated { get; init; } = new();
    }

    public async Task<Outcome> TranslateAsync(IReadOnlyList<SubtitleCue> cues, string targetLanguageName,
        TranslationCredentials credentials, IProgress<TranslationProgress>? progress,
        CancellationToken ct, IReadOnlySet<Guid>? runStarts = null) {
        if (cues.Count == 0)
            return Unavailable(Loc.L("没有字幕"));
        var code = TranslationLanguageCatalog.Match(targetLanguageName)?.DeepLCode;
        if (code is null)
            return Unavailable(Loc.L("DeepL 文档翻译不支持该目标语言"));
        if (credentials.ApiKey.Length == 0)
            return Unavailable(Loc.L("没有 API Key"));
        if (ct.IsCancellationRequested)
            return Unavailable(Loc.L("已取消"));

        var chunks = Chunk(cues, maxUploadBytes, runStarts);
        if (chunks is null) // a single cue already exceeds the per-upload ceiling
            return Unavailable(Loc.Lf("有一条字幕单独就超过 DeepL 单份上限（{0} 字节）", maxUploadBytes));
        var baseUrl = endpoints.DeepLBase(credentials.ApiKey);
        Log?.Invoke($"deepl document: {cues.Count} cues in {chunks.Count} chunk(s), target {code}");

        var result = new Dictionary<Guid, string>();
        var done = 0;
        var failed = 0;
        string? lastReason = null;
        for (var c = 0; c < chunks.Count; c++) {
            var chunk = chunks[c];
            try {
                foreach (var (id, text) in await TranslateChunkAsync(
                    chunk, code, credentials.ApiKey, baseUrl, done, cues.Count, progress, runStarts, ct).ConfigureAwait(false))
                    result[id] = text;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                Log?.Invoke("deepl document: cancelled");
                return Unavailable(Loc.L("已取消"));
            }
            catch (Exception ex) when (ex is TranslationException or DocumentUnavailableException) {
                // One bad chunk must not discard the cues every other chunk filled in. The cues of
                // the failed chunk simply stay in their source language.
                failed++;
                lastReason = ex.Message;
                Log?.Invoke($"deepl document chunk {c + 1}/{chunks.Count} unavailable: {ex.Message}");
            }
            // A failed chunk still advances the progress count, so the bar reaches the total even
            // when some chunks keep their source text.
            done += chunk.Count;
            progress?.Report(new TranslationProgress(done, cues.Count, Loc.L("翻译中…")));
        }
        // FailedChunks equal to Chunks means nothing usable came back. Translated is left empty
        // and the last failure message is reported.
        if (failed == chunks.Count)
            return new Outcome { Success = false, Reason = lastReason, Chunks = chunks.Count, FailedChunks = failed };
        // These 1-based positions are for the log only. A cue can be missing even when its chunk
        // succeeded, for example when both its slot and its group's join came back empty.
        var missing = cues.Select((cue, i) => (cue, i)).Where(x => !result.ContainsKey(x.cue.Id)).Select(x => (x.i + 1).ToString()).ToList();
        Log?.Invoke(missing.Count == 0
            ? $"deepl document: all {cues.Count} cues translated"
            : $"deepl document: {result.Count}/{cues.Count} translated, missing (1-based): {string.Join(",", missing)}");
        return new Outcome { Success = true, Translated = result, Chunks = chunks.Count, FailedChunks = failed, Reason = lastReason };
    }

    private static Outcome Unavailable(string reason) => new() { Success = false, Reason = reason };

    private async Task<Dictionary<Guid, string>> TranslateChunkAsync(
        IReadOnlyList<SubtitleCue> chunk, string code, string apiKey, string baseUrl,
        int doneBefore, int total, IProgress<TranslationProgress>? progress,
        IReadOnlySet<Guid>? runStarts, CancellationToken ct) {
        var uploadSrt = BuildUploadSrt(chunk);
        var srtBytes = Encoding.UTF8.GetBytes(uploadSrt);
        // Before the first chunk there is nothing done yet, so the progress count is null rather
        // than 0.
        progress?.Report(new TranslationProgress(doneBefore > 0 ? doneBefore : null, total, Loc.L("正在上传字幕…")));
        var (id, key) = await upload(srtBytes, code, apiKey, baseUrl, ct).ConfigureAwait(false);
        Log?.Invoke($"deepl document uploaded {chunk.Count} cues, {srtBytes.Length} bytes, id={id}");

        var polls = 0;
        while (true) {
            ct.ThrowIfCancellationRequested();
            var s = await checkStatus(id, key, apiKey, baseUrl, ct).ConfigureAwait(false);
            if (s.Status == DocumentStatus.Done)
                break;
            if (s.Status == DocumentStatus.Error)
                throw new DocumentUnavailableException(
                    Loc.L("DeepL 文档翻译失败：") + (s.Message ?? Loc.L("未知错误")));
            // The status is read once before the first delay, so maxPolls counts status reads. The
            // default of 25 reads with 2 s pauses gives about 48 s of waiting before the timeout.
            // A maxPolls of 0 or 1 times out on the first non-final status.
            if (++polls >= maxPolls)
                throw new DocumentUnavailableException(Loc.L("DeepL 文档翻译超时"));
            progress?.Report(new TranslationProgress(doneBefore > 0 ? doneBefore : null, total, Loc.L("翻译中…")));
            await delay(PollInterval, ct).ConfigureAwait(false);
        }
        // The last status read may have said Done just as cancellation arrived. Checking again
        // avoids a download nobody will use.
        ct.ThrowIfCancellationRequested();
        progress?.Report(new TranslationProgress(doneBefore > 0 ? doneBefore : null, total, Loc.L("正在下载译文…")));
        var translated = await download(id, key, apiKey, baseUrl, ct).ConfigureAwait(false);
        var translatedSrt = Encoding.UTF8.GetString(translated);

        // The uploaded blocks carry their own 1-based index as a cue number line, and DeepL must hand
        // back those same indices with the same timestamps — in order.
        var uploadedBlocks = ParseIndexedBlocks(uploadSrt);
        var downloadedBlocks = ParseIndexedBlocks(translatedSrt);
        if (!VerifyStructure(uploadedBlocks, downloadedBlocks, chunk.Count)) {
            Log?.Invoke($"deepl document structure mismatch: uploaded {uploadedBlocks.Count} blocks, downloaded {downloadedBlocks.Count}, expected {chunk.Count}; " +
                "down stamps: " + string.Join(" | ", downloadedBlocks.Take(40).Select(b => $"{b.Index}:{b.Start}-->{b.End}")));
            throw new DocumentUnavailableException(Loc.L("DeepL 译文结构跟原字幕对不上，已放弃这次文档翻译结果"));
        }

        var slotTexts = new List<string?>();
        // Slots line up with chunk cues by position. This holds only because VerifyStructure has
        // just proved the count and the order. An empty translated block becomes null, and
        // Reconcile treats it as "no translation".
        slotTexts.AddRange(downloadedBlocks.Select(b => b.Text.Length > 0 ? b.Text : null));
        return Reconcile(slotTexts, chunk, runStarts);
    }

    /// <summary>Split <paramref name="cues"/> into consecutive windows that each serialise under
    /// <paramref name="maxBytes"/>. Packs whole <b>sentence groups</b> first (see
    /// <see cref="SentenceGroups"/>) and falls back to per-cue windows for a sentence that is itself
    /// over the limit. Returns null when even one cue cannot fit.</summary>
    public static List<List<SubtitleCue>>? Chunk(
        IReadOnlyList<SubtitleCue> cues, int maxBytes,
        IReadOnlySet<Guid>? runStarts = null) {
        // This fast path avoids grouping when everything fits in one upload. With it, a small
        // input never depends on the sentence-group logic.
        if (Encoding.UTF8.GetByteCount(BuildUploadSrt(cues)) <= maxBytes)
            return new List<List<SubtitleCue>> { cues.ToList() };

        var groups = new List<List<SubtitleCue>>();
        foreach (var group in SentenceGroups(cues, runStarts)) {
            var whole = group.Select(i => cues[i]).ToList();
            if (Encoding.UTF8.GetByteCount(BuildUploadSrt(whole)) <= maxBytes) {
                groups.Add(whole);
                continue;
            }
            // A sentence too big to upload whole is broken into single-cue groups. Only these
            // groups can later be split across two chunks, so a sentence is cut only when it
            // cannot fit in one.
            groups.AddRange(whole.Select(c => new List<SubtitleCue> { c }));
        }

        var chunks = new List<List<SubtitleCue>>();
        var window = new List<SubtitleCue>();
        foreach (var group in groups) {
            // Windows are filled greedily in order, so chunks stay consecutive and the cue order
            // is kept across chunks. The size is measured on the real serialised SRT because the
            // 1..n renumbering changes the byte count.
            var merged = window.Concat(group).ToList();
            if (Encoding.UTF8.GetByteCount(BuildUploadSrt(merged)) <= maxBytes) {
                window = merged;
                continue;
            }
            if (window.Count > 0)
                chunks.Add(window);
            // Once a group starts a fresh window it must fit alone. Any group that got here is a
            // single cue, so null means one cue exceeds maxBytes.
            if (Encoding.UTF8.GetByteCount(BuildUploadSrt(group)) > maxBytes)
                return null;
            window = group.ToList();
        }
        if (window.Count > 0)
            chunks.Add(window);
        return chunks;
    }

    /// <summary>Partition cue indices into <b>sentence groups</b>: a run of cues up to and including the
    /// first one whose own text ends in sentence-final punctuation. A cue in
    /// <paramref name="runStarts"/> always opens a new group.</summary>
    public static List<List<int>> SentenceGroups(
        IReadOnlyList<SubtitleCue> cues, IReadOnlySet<Guid>? runStarts = null) {
        var groups = new List<List<int>>();
        var current = new List<int>();
        for (var i = 0; i < cues.Count; i++) {
            // A group must never span a speaker change.
            if (current.Count > 0 && runStarts != null && runStarts.Contains(cues[i].Id)) {
                groups.Add(current);
                current = new List<int>();
            }
            current.Add(i);
            // Only the last grapheme is checked, after a trim. A cue ending in a quote or bracket
            // after the full stop, such as 。」, does not end its group.
            var el = CueText.Elements(cues[i].Text.Trim());
            if (el.Length > 0 && SentenceEnders.Contains(el[^1])) {
                groups.Add(current);
                current = new List<int>();
            }
        }
        if (current.Count > 0)
            groups.Add(current);
        return groups;
    }

    /// <summary>Join the translations of one sentence group, inserting a space wherever two adjacent
    /// pieces would otherwise fuse two letters or digits and at least one of them is ASCII. Empty
    /// pieces are skipped.</summary>
    public static string JoinSlots(IEnumerable<string> pieces) {
        var sb = new StringBuilder();
        foreach (var piece in pieces) {
            if (piece.Length == 0)
                continue;
            if (sb.Length > 0) {
                var last = sb[^1];
                var head = piece[0];
                // A space is added only when at least one side is ASCII. Two CJK or other
                // non-ASCII letters are joined with nothing between them. For example,
                // "hello"+"world" gives "hello world", and "你好"+"世界" gives "你好世界".
                if (char.IsLetterOrDigit(last) && char.IsLetterOrDigit(head) && (last < 128 || head < 128))
                    sb.Append(' ');
            }
            sb.Append(piece);
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------
    // Whitespace heal + sentence-group reconcile.
    // ---------------------------------------------------------

    /// <summary>Drop a run of spaces that separates two CJK elements; every other space stays as it is.</summary>
    public static string StripSpacesBetweenCjk(string text) {
        if (!text.Contains(' '))
            return text;
        var e = CueText.Elements(text);
        var kept = new List<string>(e.Length);
        var i = 0;
        while (i < e.Length) {
            if (e[i] == " ") {
                var j = i;
                while (j < e.Length && e[j] == " ") j++;
                // kept holds only the elements kept so far, so a run of spaces is judged by the
                // elements on either side of the whole run. An end of the string on either side
                // keeps the spaces.
                var prevCjk = kept.Count > 0 && IsCjk(kept[^1]);
                var nextCjk = j < e.Length && IsCjk(e[j]);
                if (!(prevCjk && nextCjk)) {
                    for (var k = i; k < j; k++)
                        kept.Add(e[k]);
                }
                i = j;
            } else {
                kept.Add(e[i++]);
            }
        }
        return string.Concat(kept);
    }

    /// <summary>True for a CJK ideograph/syllabary element (one grapheme from <see cref="CueText.Elements"/>).</summary>
    public static bool IsCjk(string element) {
        if (string.IsNullOrEmpty(element))
            return false;
        // Only the first code point of the element is tested. An element made of a base character
        // with marks is classed by its base.
        var cp = char.ConvertToUtf32(element, 0);
        return cp >= 0x3040 && cp <= 0x30FF     // 平假名 / 片假名
            || cp >= 0x3400 && cp <= 0x4DBF     // CJK 扩展 A
            || cp >= 0x4E00 && cp <= 0x9FFF     // 基本汉字
            || cp >= 0xAC00 && cp <= 0xD7A3     // 韩文音节
            || cp >= 0xF900 && cp <= 0xFAFF     // 兼容汉字
            || cp >= 0x20000 && cp <= 0x2A6DF;  // CJK 扩展 B
    }

    /// <summary>Map the downloaded slot texts back onto <paramref name="cues"/>. Returns an empty map
    /// when the slot count differs from the cue count. Slots are joined per sentence group and split
    /// back over the group's cues in proportion to their source length.</summary>
    public static Dictionary<Guid, string> Reconcile(
        IReadOnlyList<string?> slotTexts, IReadOnlyList<SubtitleCue> cues,
        IReadOnlySet<Guid>? runStarts = null) {
        var result = new Dictionary<Guid, string>();
        // A count mismatch gives an empty map, so every cue of the chunk stays untranslated rather
        // than being mapped by guesswork.
        if (slotTexts.Count != cues.Count)
            return result;

        var slots = slotTexts.Select(s => StripSpacesBetweenCjk((s ?? "").Trim())).ToList();
        var groups = SentenceGroups(cues, runStarts);
        var joined = groups.Select(g => JoinSlots(g.Select(i => slots[i]))).ToList();
        // Punctuation at the head of a group belongs to the end of the previous group; move it back.
        for (var i = 1; i < joined.Count; i++) {
            if (joined[i - 1].Length == 0)
                continue;
            // A group that starts a new speaker run keeps its leading punctuation.
            if (runStarts != null && runStarts.Contains(cues[groups[i][0]].Id))
                continue;
            var el = CueText.Elements(joined[i]);
            var move = 0;
            // Only punctuation at the very start of the group moves. A group that is nothing but
            // punctuation stays in place, because an empty rest is skipped below.
            while (move < el.Length && TrailingPunctuation.Contains(el[move]))
                move++;
            // Only spaces and tabs are trimmed. A newline after the moved punctuation stays at the
            // start of the group.
            var rest = string.Concat(el[move..]).Trim('\u0020', '\t');
            if (move == 0 || rest.Length == 0)
                continue;

            joined[i - 1] += string.Concat(el[..move]);
            joined[i] = rest;
        }
        for (var g = 0; g < groups.Count; g++) {
            var group = groups[g];
            var text = joined[g];
            if (text.Length == 0) continue;
            if (group.Count == 1) {
                result[cues[group[0]].Id] = text;
                continue;
            }
            // `weight ≥ 1` keeps a non-zero slice for every cue.
            var weights = group.Select(i => Math.Max(1, CueText.Count(cues[i].Text.Trim()))).ToList();
            var pieces = SplitByProportion(text, weights);
            if (pieces != null && group.Count > 1) {
                for (var k = 0; k < group.Count; k++)
                    if (pieces[k].Length > 0)
                        result[cues[group[k]].Id] = pieces[k];
                continue;
            }
            // SplitByProportion returns null when the join has too few word boundaries. The cue
            // slots are then used as they are, and a cue whose own slot is empty is left out.
            foreach (var i in group) // Fall back to the per-cue slot when the group cannot be split.
                if (slots[i].Length > 0)
                    result[cues[i].Id] = slots[i];
        }
        return result;
    }

    /// <summary>Split <paramref name="text"/> into consecutive slices whose lengths track
    /// <paramref name="weights"/>, cutting only at word boundaries (between Latin words, or next to a
    /// CJK element). Returns null when the weights sum to zero, the text is empty, or no boundary is
    /// left for a cut.</summary>
    public static List<string>? SplitByProportion(string text, IReadOnlyList<int> weights) {
        if (weights.Count <= 1)
            return new List<string> { text };
        int totalW = weights.Sum();
        if (totalW <= 0)
            return null;

        var el = CueText.Elements(text);
        int total = el.Length;
        if (total == 0)
            return null;

        var boundaries = WordBoundaries(el);
        var breaks = new List<int> { 0 };
        int acc = 0;
        for (var k = 0; k < weights.Count - 1; k++) {
            acc += weights[k];
            // The target is the cumulative share of the text, rounded half away from zero. For
            // example, 3 elements with weights 1:1 aim for a cut at 1.5, which rounds to 2.
            var target = (int)Math.Round((double)total * acc / totalW, MidpointRounding.AwayFromZero);
            var last = breaks[^1];
            // Cuts must increase strictly, so each weight needs its own boundary after the
            // previous cut. Three cues over a single-word translation run out of boundaries and
            // return null.
            var candidates = boundaries.Where(c => c > last && c < total).ToList();
            if (candidates.Count == 0)
                return null;
            // Ties go to the earlier boundary.
            var cut = candidates.OrderBy(c => Math.Abs(c - target)).ThenBy(c => c).First();
            // Let trailing punctuation follow its word instead of dangling at the head of the next
            // piece ("history." → "…history" / ".").
            var snap = cut;
            while (snap < total && TrailingPunctuation.Contains(el[snap]))
                snap++;
            // A snap that runs to the end of the text would leave the last piece empty. In that
            // case the unsnapped cut is kept.
            breaks.Add(snap < total ? snap : cut);
        }
        breaks.Add(total);

        var pieces = new List<string>();
        for (var k = 0; k < breaks.Count - 1; k++)
            pieces.Add(string.Concat(el[breaks[k]..Math.Max(breaks[k], breaks[k + 1])]).Trim());
        return pieces;
    }

    static SortedSet<int> WordBoundaries(string[] el) {
        var b = new SortedSet<int> { 0, el.Length };
        for (var k = 1; k < el.Length; k++) {
            var p = el[k - 1];
            var c = el[k];
            if (IsCjk(p) || IsCjk(c)) {
                b.Add(k);
                continue;
            }
            var spaceP = string.IsNullOrWhiteSpace(p);
            var spaceC = string.IsNullOrWhiteSpace(c);
            // A change between whitespace and non-whitespace is always a boundary. Inside a run of
            // non-space elements, a boundary is added only where word and non-word characters
            // meet, so "don't" is never split.
            if (spaceP != spaceC) { // existing whitespace separators anchor cuts
                b.Add(k);
                continue;
            }
            var wordP = IsWordChar(p);
            var wordC = IsWordChar(c);
            if (!spaceP && wordP != wordC)
                b.Add(k);
        }
        return b;
    }

    static bool IsWordChar(string e) =>
        e.Length > 0 && (char.IsLetterOrDigit(e[0]) || e[0] is '\'' or '’' || char.IsSurrogate(e[0]));

    // ---------------------------------------------------------
    // SRT serialisation.
    // ---------------------------------------------------------

    /// <summary>Serialise <paramref name="cues"/> as a standalone SRT, numbering blocks 1..n in
    /// input order. The number on each cue line is what <see cref="VerifyStructure"/> matches the
    /// response against, so it is not cosmetic. A cue with empty text gets no text line.</summary>
    public static string BuildUploadSrt(IReadOnlyList<SubtitleCue> cues) =>
        string.Join("\n\n", cues.Select((c, i) => {
            var head = $"{i + 1}\n{Stamp(c.Start)} --> {Stamp(c.End)}";
            // No text line is written for an empty cue, so the block ends at the timestamp line.
            // The parser then reads it as empty text, and TranslateChunkAsync turns that into a
            // null slot.
            return c.Text.Length != 0 ? head + "\n" + c.Text : head;
        }));

    static string Stamp(double seconds) {
        // Negative times clamp to zero before rounding. For example, 3725.4567 s becomes 3725457
        // ms and prints as 01:02:05,457. Hours are not wrapped, so 100 h prints as
        // "100:00:00,000".
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000, MidpointRounding.AwayFromZero);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00},{ms % 1000:000}");
    }

    public readonly record struct IndexedBlock(int Index, string Start, string End, string Text);

    /// <summary>Parse an SRT string into blocks in document order. Tolerates a leading BOM, CRLF
    /// and stray blank lines.</summary>
    public static List<IndexedBlock> ParseIndexedBlocks(string srt) {
        var blocks = new List<IndexedBlock>();
        var text = (srt.StartsWith('\uFEFF') ? srt[1..] : srt).Replace("\r\n", "\n").Replace('\r', '\n');
        // Blocks are split on a blank line only. A text line that is itself blank inside a cue
        // would cut that block in two, and the second half would be skipped for lacking an index.
        foreach (var raw in text.Split("\n\n")) {
            // Trimming only newlines keeps leading spaces on the index line for the TryParse
            // below, and keeps indentation inside the text lines. A block is dropped rather than
            // rejected when it has no numeric index line or no "-->" line, so a malformed block
            // shows up as a count mismatch in VerifyStructure.
            var block = raw.Trim('\n');
            if (block.Length == 0)
                continue;
            var lines = block.Split('\n');
            if (lines.Length < 2 || !int.TryParse(lines[0].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var index))
                continue;
            var ts = lines[1].Split("-->");
            if (ts.Length != 2)
                continue;
            var t = lines.Length > 2 ? string.Join("\n", lines[2..]).Trim() : "";
            blocks.Add(new IndexedBlock(index, ts[0].Trim(), ts[1].Trim(), t));
        }
        return blocks;
    }

    /// <summary>True when the downloaded blocks are the uploaded blocks with text filled in:
    /// indices 1..n, same timestamps, same order, exact count. Anything else means the translation
    /// is not trustworthy enough to apply (a line returned under another timestamp would land on
    /// the wrong subtitle cue).</summary>
    public static bool VerifyStructure(IReadOnlyList<IndexedBlock> uploaded,
        IReadOnlyList<IndexedBlock> downloaded, int expectedCount) {
        if (uploaded.Count != expectedCount || downloaded.Count != expectedCount)
            return false;
        for (var i = 0; i < expectedCount; i++) {
            if (uploaded[i].Index != i + 1 || downloaded[i].Index != i + 1)
                return false;
            // Timestamps are compared as raw strings after Trim, so "00:00:01,000" and
            // "00:00:01.000" count as different. The download must echo the exact format that
            // Stamp wrote.
            if (uploaded[i].Start != downloaded[i].Start || uploaded[i].End != downloaded[i].End)
                return false;
        }
        return true;
    }

    // ---------------------------------------------------------
    // Wire format. The host is picked from the apiKey by
    // TranslationEndpoints.DeepLBase.
    // ---------------------------------------------------------

    private static void Auth(HttpRequestMessage r, string apiKey)
        => r.Headers.TryAddWithoutValidation("Authorization", "DeepL-Auth-Key " + apiKey);

    private sealed class DocumentUnavailableException : Exception {
        public DocumentUnavailableException(string message) : base(message) {}
    }

    private static async Task<(string DocumentId, string DocumentKey)> DefaultUpload(
        byte[] srt, string code, string apiKey, string baseUrl, CancellationToken ct) {
        // A random boundary makes sure the delimiter cannot appear inside the SRT bytes.
        var form = new MultipartFormDataContent("GalviliaBoundary-" + Guid.NewGuid().ToString("N"));
        form.Add(new StringContent(code), "target_lang");
        var file = new ByteArrayContent(srt);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-subrip");
        form.Add(file, "file", "subtitle.srt");
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v2/document") { Content = form };
        Auth(request, apiKey);
        var (status, body) = await TranslationHttp.SendAsync(request, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.TooManyRequests)
            throw TranslationException.RateLimited();
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, TranslationHttp.ErrorMessage(body, Loc.L("文档上传失败")));
        var node = TranslationHttp.TryParse(body);
        // A body that IS valid JSON but not an object — a bare string, array, number — makes `node`
        // itself a JsonValue, so `node?["document_id"]` throws `InvalidOperationException` rather
        // than returning null.
        string? id = null, key = null;
        try {
            // GetValue<string> also throws InvalidOperationException when the field is a number or
            // an object. That case ends in the same InvalidResponse as a missing field.
            id = node?["document_id"]?.GetValue<string>();
            key = node?["document_key"]?.GetValue<string>();
        }
        catch (InvalidOperationException) {}
        if (id is null || key is null)
            throw TranslationException.InvalidResponse(body);
        return (id, key);
    }

    private static async Task<StatusResult> DefaultCheckStatus(
        string id, string key, string apiKey, string baseUrl, CancellationToken ct) {
        using var request = TranslationHttp.PostJson(baseUrl + "/v2/document/" + id, new JsonObject { ["document_key"] = key });
        Auth(request, apiKey);
        var (status, body) = await TranslationHttp.SendAsync(request, ct).ConfigureAwait(false);
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, TranslationHttp.ErrorMessage(body, Loc.L("查询翻译状态失败")));
        var node = TranslationHttp.TryParse(body);
        // Same bare-JSON-scalar guard as `DefaultUpload`: `node` is itself a `JsonValue` for a body
        // like `"done"`, and `node?["status"]` throws rather than returning null.
        string? s = null;
        try { s = node?["status"]?.GetValue<string>(); }
        catch (InvalidOperationException) {}
        return s switch {
            "queued" => new StatusResult(DocumentStatus.Queued),
            "translating" => new StatusResult(DocumentStatus.Translating),
            "done" => new StatusResult(DocumentStatus.Done),
            "error" => new StatusResult(DocumentStatus.Error, ErrorMessageOf(node)),
            null => throw TranslationException.InvalidResponse(body),
            _ => new StatusResult(DocumentStatus.Error, Loc.L("未知状态：") + s)
        };
    }

    private static string? ErrorMessageOf(JsonNode? node) {
        try {
            return node?["error_message"]?.GetValue<string>() ?? node?["message"]?.GetValue<string>();
        }
        catch (InvalidOperationException) {
            return null;
        }
    }

    private static async Task<byte[]> DefaultDownload(
        string id, string key, string apiKey, string baseUrl, CancellationToken ct) {
        using var request = TranslationHttp.PostJson(baseUrl + "/v2/document/" + id + "/result", new JsonObject { ["document_key"] = key });
        Auth(request, apiKey);
        // The translated document can be far larger than a normal response, so it gets a longer timeout.
        var (status, body) = await TranslationHttp.SendForBytesAsync(request, ct, TimeSpan.FromSeconds(60)).ConfigureAwait(false);
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, Loc.L("下载译文失败"));
        return body;
    }
}
