using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvilia.Core.Subtitles;

public sealed class SubtitleDocument
{
    public const int UndoLimit = 200;
    public const double MinimumDuration = 0.05;
    public const double MinimumCueGap = 0.08;

    private readonly List<SubtitleCue> cues = [];
    private readonly HashSet<Guid> selected = [];
    private Guid? anchor;
    private CueFilter filter;
    private bool hidesTrailingPunctuation;
    private bool hidesAllPunctuation;

    private readonly List<Snapshot> undo = [];
    private readonly List<Snapshot> redo = [];

    public IReadOnlyList<SubtitleCue> Cues => cues;
    public bool HasCues => cues.Count > 0;
    public string? SourceFileName { get; private set; }

    public IReadOnlySet<Guid> SelectedIds => selected;
    public int SelectionCount => selected.Count;
    public Guid? SelectionAnchorId => anchor;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public CueFilter Filter
    {
        get => filter;
        set
        {
            if (filter == value)
                return;
            filter = value;
            // The filter only changes what `DisplayCues` shows, so a prior
            // selection can end up pointing at cues the user can no longer
            // see. Prune the selection down to what's still on screen rather
            // than leaving invisible ids selected.
            var visible = DisplayCues.Select(c => c.Id).ToHashSet();
            // Pruning can clear the anchor, after which a shift-click starts a fresh selection.
            selected.IntersectWith(visible);
            if (anchor is { } a && !visible.Contains(a))
                anchor = null;
            Changed?.Invoke(DocumentChange.Selection | DocumentChange.View);
        }
    }

    public CueSortColumn SortColumn { get; private set; }
    public bool SortAscending { get; private set; } = true;
    public CueTextBasis CharCountBasis { get; private set; }

    /// <summary>
    /// Sorts the cue table by time. When the time sort is already active its
    /// direction flips; otherwise it starts ascending.
    /// </summary>
    public void ToggleTimeSort() =>
        SetSort(CueSortColumn.Time, SortColumn == CueSortColumn.Time ? !SortAscending : true);

    /// <summary>
    /// Orders the cue table by a column in the given direction. Only the
    /// on-screen order follows; the cues themselves and undo are untouched.
    /// </summary>
    public void SetSort(CueSortColumn column, bool ascending)
    {
        if (SortColumn == column && SortAscending == ascending)
            return;
        SortColumn = column;
        SortAscending = ascending;
        Changed?.Invoke(DocumentChange.View);
    }

    /// <summary>
    /// Orders the cue table by the character or CPS column, measuring every cue
    /// on <paramref name="basis"/> - the original text, or the translated text
    /// only, which exposes the untranslated cues for review. Only the view is
    /// notified; the cues and undo are untouched.
    /// </summary>
    public void SetCountSort(CueSortColumn column, CueTextBasis basis, bool ascending)
    {
        if (SortColumn == column && SortAscending == ascending && CharCountBasis == basis)
            return;
        CharCountBasis = basis;
        SortColumn = column;
        SortAscending = ascending;
        Changed?.Invoke(DocumentChange.View);
    }

    /// <summary>
    /// A cue's length in characters on <see cref="CharCountBasis"/>: the
    /// translated text when that basis is active (0 for an untranslated cue),
    /// otherwise the original text.
    /// </summary>
    public int CharCount(SubtitleCue cue) => CharCountBasis == CueTextBasis.Translated
        ? CueText.Count(cue.TranslatedText)
        : CueText.Count(cue.Text);

    // Reading speed is the length on the current basis over on-screen time;
    // a cue without duration reads as 0.
    public double CharsPerSecond(SubtitleCue cue) =>
        cue.Duration > 0 ? CharCount(cue) / cue.Duration : 0;

    // The resplit ceiling: it selects which cues need splitting, so changing
    // it notifies listeners of a threshold change.
    private int resplitTargetMaxChars = SentenceSplitter.DefaultTargetMaxChars;
    public int ResplitTargetMaxChars
    {
        get => resplitTargetMaxChars;
        set
        {
            var clamped = SentenceSplitter.ClampTargetMaxChars(value);
            if (clamped == resplitTargetMaxChars)
                return;
            resplitTargetMaxChars = clamped;
            Changed?.Invoke(DocumentChange.Threshold);
        }
    }

    public bool NeedsResplit(SubtitleCue cue) =>
        CueText.Count(cue.Text) >= resplitTargetMaxChars;

    public event Action<DocumentChange>? Changed;

    /// <summary>
    /// Hides trailing punctuation in the displayed and exported cue text.
    /// </summary>
    public bool HidesTrailingPunctuation
    {
        get => hidesTrailingPunctuation;
        set
        {
            if (hidesTrailingPunctuation == value)
                return;
            hidesTrailingPunctuation = value;
            Changed?.Invoke(DocumentChange.View);
        }
    }

    public bool HidesAllPunctuation
    {
        get => hidesAllPunctuation;
        set
        {
            if (hidesAllPunctuation == value)
                return;
            hidesAllPunctuation = value;
            Changed?.Invoke(DocumentChange.View);
        }
    }

    /// <summary>
    /// The combined setting every display reads once, so the table's count
    /// columns, the scene text, and the player overlay can never disagree
    /// about what a cue contains.
    /// </summary>
    public PunctuationDisplay Punctuation =>
        hidesAllPunctuation ? PunctuationDisplay.HideAll
        : hidesTrailingPunctuation ? PunctuationDisplay.HideTrailing
        : PunctuationDisplay.Show;

    /// <summary>
    /// What each cue needs, recomputed from the cues rather than stored - so an
    /// edit re-derives it and no persisted state can go stale.
    /// </summary>
    public Dictionary<Guid, CueIssue> Issues => SubtitleQualityCheck.Check(cues);

    public IReadOnlyList<SubtitleCue> DisplayCues
    {
        get
        {
            // WithIssues is the only filter that needs the whole-document quality check, so it is
            // built separately from per-cue filters.
            IEnumerable<SubtitleCue> shown = Filter == CueFilter.WithIssues
                ? FilterByIssues()
                : Filter == CueFilter.All ? cues
                : cues.Where(c => CueFilters.Matches(Filter, c));
            // The time column is not reordered: cues stay in list order, and only the direction
            // flag below reverses it.
            List<SubtitleCue> ordered = SortColumn switch
            {
                CueSortColumn.CharCount => shown.OrderBy(CharCount).ToList(),
                CueSortColumn.CharsPerSecond => shown.OrderBy(CharsPerSecond).ToList(),
                _ => shown.ToList(),
            };
            // Reversing after a stable OrderBy also reverses the order of ties.
            if (!SortAscending)
                ordered.Reverse();
            return ordered;
        }
    }

    /// <summary>
    /// Cues carrying any issue at all reported by the quality check, not one
    /// specific kind: this is the filter that finds everything needing attention.
    /// </summary>
    private IEnumerable<SubtitleCue> FilterByIssues()
    {
        // The quality check runs once per call, not once per cue.
        var issues = Issues;
        return cues.Where(c => issues.ContainsKey(c.Id));
    }

    /// <summary>
    /// Shown cues, and total cues - the pair the status bar wants, so it does
    /// not enumerate the filtered list a second time on every change.
    /// </summary>
    public (int Shown, int Total) FilterCounts => (DisplayCues.Count, cues.Count);

    public void ImportSrt(string text, string fileName)
    {
        var parsed = SrtParser.Parse(text);
        cues.Clear();
        cues.AddRange(parsed.Select(cue => SubtitleCue.Create(cue.Start, cue.End, cue.Text)));
        SourceFileName = fileName;
        selected.Clear();
        anchor = null;
        undo.Clear();
        redo.Clear();
        Changed?.Invoke(DocumentChange.Cues | DocumentChange.Selection | DocumentChange.Source);
    }

    /// <summary>
    /// Replaces the whole transcript with speech-recognized cues. Deliberately
    /// not undoable: a recognition run is minutes of work being thrown away, so
    /// the history is discarded rather than grown with a snapshot of it.
    /// </summary>
    public void ImportRecognized(IReadOnlyList<SrtCue> recognized, string fileName)
    {
        cues.Clear();
        cues.AddRange(recognized.Select(cue => SubtitleCue.Create(cue.Start, cue.End, cue.Text)));
        SourceFileName = fileName;
        selected.Clear();
        anchor = null;
        undo.Clear();
        redo.Clear();
        Changed?.Invoke(DocumentChange.Cues | DocumentChange.Selection | DocumentChange.Source);
    }

    public void Clear()
    {
        cues.Clear();
        SourceFileName = null;
        selected.Clear();
        anchor = null;
        undo.Clear();
        redo.Clear();
        Changed?.Invoke(DocumentChange.Cues | DocumentChange.Selection | DocumentChange.Source);
    }

    /// <summary>
    /// Edits one cue's original subtitle text, producing a fresh cue (the id is
    /// preserved, so the selection stays put). Timing is untouched even when the
    /// text is empty. Returns false if there is nothing to change.
    /// </summary>
    public bool UpdateText(Guid id, string text)
    {
        var i = IndexOf(id);
        // Comparing first keeps an identical edit from adding an undo step.
        if (i < 0 || cues[i].Text == text)
            return false;
        return Undoable(() => cues[i] = cues[i] with { Text = text });
    }

    /// <summary>
    /// Edits the translated text of one cue. Empty text clears the translation
    /// (back to "not yet translated") rather than storing an empty string.
    /// </summary>
    public bool UpdateTranslatedText(Guid id, string text)
    {
        var i = IndexOf(id);
        // Whitespace-only input counts as no translation, so a blank entry on an untranslated cue
        // is a no-op.
        var normalized = string.IsNullOrWhiteSpace(text) ? null : text;
        if (i < 0 || cues[i].TranslatedText == normalized)
            return false;
        return Undoable(() => cues[i] = cues[i] with { TranslatedText = normalized });
    }

    /// <summary>
    /// Applies finished translations onto the existing cues, cooperatively (no file
    /// IO inside, so it is testable). A result whose cue is gone - the transcript was
    /// replaced or re-split mid job - is skipped, as is one whose original text no
    /// longer matches the text that was sent, since the translation would then
    /// belong to different text.
    /// Overwrites existing translations - running the engine again is an explicit
    /// retranslate.
    /// </summary>
    public ApplyTranslationsResult ApplyTranslations(
        IReadOnlyDictionary<Guid, (string Text, string Translation)> results)
    // Named into a list first so the whole batch is one undo step, and so no-op
    // results (already translated to the same text) don't mark the document dirty.
    {
        var pending = new List<(int Index, string? Text)>();
        int skippedChanged = 0, skippedMissing = 0;
        // Each result is checked against the current cues, so results that arrived after a replace
        // or split are counted, not applied.
        foreach (var (id, (sentText, translation)) in results)
        {
            var i = IndexOf(id);
            if (i < 0)
            {
                skippedMissing++;
                continue;
            }
            // The text sent for translation must still match; a cue edited meanwhile keeps its
            // current translation.
            if (cues[i].Text != sentText)
            {
                skippedChanged++;
                continue;
            }
            var normalized = string.IsNullOrWhiteSpace(translation) ? null : translation;
            if (cues[i].TranslatedText != normalized)
                pending.Add((i, normalized));
        }
        if (pending.Count > 0)
            Undoable(() =>
            {
                foreach (var (i, text) in pending)
                    cues[i] = cues[i] with { TranslatedText = text };
            });
        return new ApplyTranslationsResult(pending.Count, skippedChanged, skippedMissing);
    }

    /// <summary>
    /// What <see cref="ApplyTranslations"/> did. Only <see cref="Applied"/> says
    /// the document changed: the two skip counts are the results that did
    /// <em>not</em> land, which the caller reports.
    /// </summary>
    public readonly record struct ApplyTranslationsResult(int Applied, int SkippedChanged, int SkippedMissing);

    /// <summary>
    /// Updates a cue's subtitle start time, clamped so the result stays non-negative
    /// and at least <see cref="MinimumDuration"/> before the cue's end. Returns false
    /// (and mutates nothing) if the requested position leaves no meaningful span.
    /// </summary>
    public bool UpdateStart(Guid id, double newStart)
    {
        var i = IndexOf(id);
        if (i < 0 || !double.IsFinite(newStart))
            return false;
        // Only the lower bound is clamped; a start too close to the end is refused instead of
        // being pulled back.
        var clamped = Math.Max(0, newStart);
        if (clamped >= cues[i].End - MinimumDuration || clamped == cues[i].Start)
            return false;
        return Undoable(() => cues[i] = cues[i] with { Start = clamped });
    }

    public bool UpdateEnd(Guid id, double newEnd)
    {
        var i = IndexOf(id);
        if (i < 0 || !double.IsFinite(newEnd))
            return false;
        // Unlike UpdateStart, no clamping happens here: an end within MinimumDuration of the start
        // is refused.
        if (newEnd <= cues[i].Start + MinimumDuration || newEnd == cues[i].End)
            return false;
        return Undoable(() => cues[i] = cues[i] with { End = newEnd });
    }

    /// <summary>
    /// Toggles the marked flag on one cue. Marked cues are singled out in the
    /// SRT export.
    /// </summary>
    public bool ToggleMark(Guid id)
    {
        var i = IndexOf(id);
        if (i < 0)
            return false;
        return Undoable(() => cues[i] = cues[i] with { IsMarked = !cues[i].IsMarked });
    }

    /// <summary>
    /// Splices cues in after <paramref name="afterId"/> (or after the
    /// last cue when null), shifted so the earliest starts where that cue ends.
    /// The inserted cues become the selection.
    /// </summary>
    public void InsertCues(IReadOnlyList<SrtCue> incoming, Guid? afterId)
    {
        if (incoming.Count == 0)
            return;
        Undoable(() =>
        {
            // Resolved inside the mutation, after the snapshot; an unknown or missing afterId
            // falls back to appending after the last cue.
            var afterIndex = afterId is { } id ? IndexOf(id) : -1;
            if (afterIndex < 0)
                afterIndex = cues.Count - 1;

            // On an empty document afterIndex is -1, so the inserted block is shifted to start at
            // 0.
            var anchorEnd = afterIndex >= 0 && afterIndex < cues.Count ? cues[afterIndex].End : 0;
            // The whole block moves by one offset, keeping the gaps between incoming cues; for
            // example an anchor ending at 10.0 and incoming cues starting at 3.0 and 5.0 land at
            // 10.0 and 12.0.
            var shift = anchorEnd - incoming.Min(c => c.Start);
            var shifted = incoming.Select(c => SubtitleCue.Create(c.Start + shift, c.End + shift, c.Text)).ToList();
            cues.InsertRange(afterIndex + 1, shifted);

            // The anchor is left as it was, so a later shift-click extends from the previously
            // anchored cue.
            selected.Clear();
            foreach (var cue in shifted)
                selected.Add(cue.Id);
        });
    }

    /// <summary>
    /// Re-splits one cue into sentence-bounded pieces, in place. Its translation
    /// is cleared rather than re-mapped onto the pieces.
    /// </summary>
    public bool ResplitCue(Guid id)
    {
        var i = IndexOf(id);
        if (i < 0)
            return false;
        var cue = cues[i];
        var pieces = SentenceSplitter.SmartResplit(new SrtCue(cue.Start, cue.End, cue.Text), resplitTargetMaxChars);
        if (pieces.Count <= 1)
            return false;
        return Undoable(() =>
        {
            // The pieces get fresh ids, so the old id is removed from the selection and anchor.
            cues.RemoveAt(i);
            cues.InsertRange(i, pieces.Select(p => SubtitleCue.Create(p.Start, p.End, p.Text)));
            selected.Remove(id);
            if (anchor == id)
                anchor = null;
        });
    }

    /// <summary>
    /// Re-splits every cue whose text has reached
    /// <see cref="resplitTargetMaxChars"/> into sentence-bounded pieces (see
    /// <see cref="SentenceSplitter.SmartResplit"/>), in one undoable step.
    /// Cues already under the ceiling are left alone, so their translations
    /// survive: only touched cues lose theirs, for the same reason
    /// <see cref="ResplitCue"/> clears them.
    /// </summary>
    /// <param name="Changed">How many cues were actually split.</param>
    /// <param name="ClearedTranslations">How many of those had a translation to clear.</param>
    public readonly record struct ResplitResult(int Changed, int ClearedTranslations);

    public ResplitResult ResplitAllLongCues()
    {
        var result = new List<SubtitleCue>(cues.Count);
        int changed = 0, cleared = 0;
        foreach (var cue in cues)
        {
            // Cues under the ceiling are never passed to the splitter, which is what keeps their
            // translations and ids intact.
            var pieces = NeedsResplit(cue) ? SentenceSplitter.SmartResplit(new SrtCue(cue.Start, cue.End, cue.Text), resplitTargetMaxChars) : [];
            if (pieces.Count > 1)
            {
                changed++;
                if (cue.HasTranslation)
                    cleared++;
                result.AddRange(pieces.Select(p => SubtitleCue.Create(p.Start, p.End, p.Text)));
            }
            else
                result.Add(cue);
        }
        // Returning before Undoable keeps a run with nothing to split out of the history.
        if (changed == 0)
            return new ResplitResult(0, 0);
        Undoable(() =>
        {
            // The whole list is swapped in one step because splits change cue counts and would
            // shift indices if done in place.
            cues.Clear();
            cues.AddRange(result);
            // Split pieces get fresh ids, so any selection of the old cues would point at nothing.
            selected.Clear();
            anchor = null;
        });
        return new ResplitResult(changed, cleared);
    }

    /// <summary>
    /// The reverse direction for over-eager splits: greedily merges runs of
    /// adjacent cues while the combined text still ends no sentence and stays
    /// under <see cref="resplitTargetMaxChars"/> - the same boundaries
    /// <see cref="ResplitAllLongCues"/> splits at, so the two round-trip.
    /// One undoable step; a cue that changes loses its translation.
    /// </summary>
    public ResplitResult MergeAdjacentShortCues()
    {
        if (cues.Count < 2)
            return new ResplitResult(0, 0);
        var result = new List<SubtitleCue>(cues.Count);
        var current = cues[0];
        var changed = false;
        int cleared = 0;
        foreach (var next in cues.Skip(1))
        {
            // The candidate text joins with one space; its length decides the merge, so a merge
            // must stay strictly below the ceiling, whereas NeedsResplit splits at or above it.
            var text = current.Text + " " + next.Text;
            if (!SentenceSplitter.EndsWithSentenceEnder(current.Text) &&
                CueText.Count(text) < resplitTargetMaxChars)
            {
                // `changed` is false only while `current` is still an original cue, so its
                // translation is counted once, on the first merge of a run, and never again for
                // the merged cue it becomes.
                if (!changed && current.HasTranslation)
                    cleared++;
                if (next.HasTranslation)
                    cleared++;
                // Merged cues are created without a translation, which is why both sides'
                // translations are counted as cleared.
                current = SubtitleCue.Create(current.Start, next.End, text);
                changed = true;
            }
            else
            {
                result.Add(current);
                current = next;
                // Resetting marks the new `current` as an original cue, for the translation count
                // above.
                changed = false;
            }
        }
        result.Add(current);
        // Each merge removes one cue, so the count difference is the number of merges, not the
        // number of runs.
        var total = cues.Count - result.Count;
        if (total == 0)
            return new ResplitResult(0, 0);
        Undoable(() =>
        {
            cues.Clear();
            cues.AddRange(result);
            selected.Clear();
            anchor = null;
        });
        return new ResplitResult(total, cleared);
    }

    public bool MergeCues(IEnumerable<Guid> ids)
    {
        var wanted = ids.ToHashSet();
        // Indices come in document order no matter the order of `ids`, so the merged text follows
        // the timeline; unknown ids are ignored and fewer than two found cues means no merge.
        var indices = Enumerable.Range(0, cues.Count).Where(i => wanted.Contains(cues[i].Id)).ToList();
        if (indices.Count < 2)
            return false;
        var picked = indices.Select(i => cues[i]).ToList();
        var text = string.Join(" ", picked.Select(c => c.Text));
        // A merged cue keeps the existing translations, joined the same way its
        // originals are - not a fresh empty one.
        var translations = picked.Where(c => c.HasTranslation).Select(c => c.TranslatedText!).ToList();
        var merged = SubtitleCue.Create(picked.Min(c => c.Start), picked.Max(c => c.End), text,
            translations.Count == 0 ? null : string.Join(" ", translations));
        var insertAt = indices[0];
        return Undoable(() =>
        {
            // Removing from the highest index down keeps the lower indices valid while removing.
            for (int i = indices.Count - 1; i >= 0; i--)
                cues.RemoveAt(indices[i]);
            // The merged cue takes the first picked cue's slot; the removals all lie at or after
            // it, so the position is unchanged and the Min only guards the end of the list.
            cues.Insert(Math.Min(insertAt, cues.Count), merged);
            selected.Clear();
            anchor = null;
        });
    }

    public bool MergeWithNext(Guid id)
    {
        var i = IndexOf(id);
        // Needs a following cue; the last cue cannot be merged forward.
        return i >= 0 && i + 1 < cues.Count && MergeCues([id, cues[i + 1].Id]);
    }

    /// <summary>
    /// Splits into exactly <paramref name="lines"/>, one cue each, dividing the
    /// range in proportion to each line's weight. <paramref name="translatedLines"/>
    /// (one per line, or null) becomes each part's translation.
    /// </summary>
    public bool SplitCue(Guid id, IReadOnlyList<string> lines, IReadOnlyList<string?>? translatedLines)
    {
        var i = IndexOf(id);
        if (i < 0 || lines.Count < 2)
            return false;
        if (translatedLines is not null && translatedLines.Count != lines.Count)
            return false;
        var cue = cues[i];
        // A zero total weight would divide by zero below, so such a split is refused.
        var weights = lines.Select(ManualSplit.Weight).ToList();
        var totalWeight = weights.Sum();
        if (totalWeight <= 0)
            return false;
        var pieces = new List<SubtitleCue>(lines.Count);
        var start = cue.Start;
        for (var line = 0; line < lines.Count; line++)
        {
            // The last piece takes the cue's own end instead of the summed share, so rounding can
            // never leave a gap or overrun; for example a 6 s cue at 0 with weights 1 and 2 splits
            // at 2.0.
            var end = line == lines.Count - 1 ? cue.End : start + cue.Duration * weights[line] / totalWeight;
            pieces.Add(SubtitleCue.Create(start, end, lines[line],
                translatedLines?[line]));
            start = end;
        }
        return Undoable(() =>
        {
            cues.RemoveAt(i);
            cues.InsertRange(i, pieces);
            selected.Clear();
            anchor = null;
        });
    }

    public int DeleteCues(IEnumerable<Guid> ids)
    {
        var wanted = ids.ToHashSet();
        List<SubtitleCue> doomed = [.. cues.Where(c => wanted.Contains(c.Id))];
        if (doomed.Count == 0)
            return 0;
        Undoable(() =>
        {
            cues.RemoveAll(c => wanted.Contains(c.Id));
            selected.ExceptWith(wanted);
            if (anchor is { } a && wanted.Contains(a))
                anchor = null;
        });
        return doomed.Count;
    }

    /// <summary>Deletes the selected cues; returns how many were removed.</summary>
    public int DeleteSelected() => DeleteCues([.. selected]);

    /// <summary>
    /// Puts every selected cue's translation where its original was and moves
    /// the original into the translated text, as one undoable step. A cue
    /// without a translation swaps to an empty original.
    /// </summary>
    public bool SwapOriginalAndTranslated()
    {
        if (selected.Count == 0)
            return false;
        return Undoable(() =>
        {
            for (int i = 0; i < cues.Count; i++)
            {
                if (!selected.Contains(cues[i].Id))
                    continue;
                var text = cues[i].Text;
                // The old original becomes the translation even when empty, while a missing
                // translation turns into an empty original.
                cues[i] = cues[i] with { Text = cues[i].TranslatedText ?? "", TranslatedText = text };
            }
        });
    }

    public IReadOnlyList<FindReplaceMatch> FindMatches(string query, FindReplaceScope scope,
        bool caseSensitive, bool wholeWord)
    {
        var found = new List<FindReplaceMatch>();
        if (string.IsNullOrEmpty(query))
            return found;
        foreach (var cue in cues)
        {
            if (scope != FindReplaceScope.Translated &&
                FindReplaceText.Contains(cue.Text, query, caseSensitive, wholeWord))
                found.Add(new FindReplaceMatch(cue.Id, false));
            if (scope != FindReplaceScope.Original && cue.TranslatedText is { } t &&
                FindReplaceText.Contains(t, query, caseSensitive, wholeWord))
                found.Add(new FindReplaceMatch(cue.Id, true));
        }
        return found;
    }

    /// <summary>Replaces one match; false (nothing recorded) when it no longer changes anything.</summary>
    public bool ReplaceMatch(FindReplaceMatch match, string query, string replacement,
        bool caseSensitive, bool wholeWord)
    {
        if (!WouldChange(match, query, replacement, caseSensitive, wholeWord))
            return false;
        return Undoable(() => ApplyReplacement(match, query, replacement, caseSensitive, wholeWord));
    }

    /// <summary>
    /// Replaces every match as one undoable step - the whole point of the change
    /// versus N individual field edits.
    /// </summary>
    public int ReplaceAll(string query, string replacement, FindReplaceScope scope,
        bool caseSensitive, bool wholeWord)
    {
        // Matches that would not change their text are dropped first, so the count and undo step
        // cover only real replacements.
        var matches = FindMatches(query, scope, caseSensitive, wholeWord)
            .Where(m => WouldChange(m, query, replacement, caseSensitive, wholeWord)).ToList();
        if (matches.Count == 0)
            return 0;
        Undoable(() =>
        {
            foreach (var match in matches)
                ApplyReplacement(match, query, replacement, caseSensitive, wholeWord);
        });
        return matches.Count;
    }

    private bool WouldChange(FindReplaceMatch match, string query, string replacement,
        bool caseSensitive, bool wholeWord)
    {
        var i = IndexOf(match.CueId);
        if (i < 0)
            return false;
        var target = match.InTranslated ? cues[i].TranslatedText : cues[i].Text;
        return target is not null && FindReplaceText.Replace(target, query, replacement, caseSensitive, wholeWord) != target;
    }

    private void ApplyReplacement(FindReplaceMatch match, string query, string replacement,
        bool caseSensitive, bool wholeWord)
    {
        var i = IndexOf(match.CueId);
        if (i < 0)
            return;
        if (match.InTranslated)
        {
            // The translation may have been cleared since the match was found.
            if (cues[i].TranslatedText is not { } t)
                return;
            cues[i] = cues[i] with { TranslatedText = FindReplaceText.Replace(t, query, replacement, caseSensitive, wholeWord) };
        }
        else
            cues[i] = cues[i] with { Text = FindReplaceText.Replace(cues[i].Text, query, replacement, caseSensitive, wholeWord) };
    }

    private int? FirstSelectedIndex
    {
        get
        {
            for (int i = 0; i < cues.Count; i++)
                if (selected.Contains(cues[i].Id))
                    return i;
            return null;
        }
    }

    public IReadOnlyList<int> TimeShiftIndices(TimeShiftTarget target) => target switch
    {
        TimeShiftTarget.Selected => Enumerable.Range(0, cues.Count).Where(i => selected.Contains(cues[i].Id)).ToList(),
        TimeShiftTarget.CurrentAndAfter => FirstSelectedIndex is { } f ? Enumerable.Range(f, cues.Count - f).ToList() : [],
        TimeShiftTarget.All => Enumerable.Range(0, cues.Count).ToList(),
        TimeShiftTarget.BetweenMarks => ShiftBetweenMarks(),
        _ => [],
    };

    private IReadOnlyList<int> ShiftBetweenMarks()
    {
        var marks = Enumerable.Range(0, cues.Count).Where(i => cues[i].IsMarked).ToList();
        if (marks.Count < 2)
            return [];
        // With no selection the first mark is the reference point.
        var anchorIndex = FirstSelectedIndex ?? marks[0];
        // The nearest mark at or before the reference, falling back to the first mark when the
        // selection lies before all marks.
        var lower = marks.LastOrDefault(m => m <= anchorIndex, marks[0]);
        // The nearest mark after `lower`, both ends included, so cues 2..5 shift for marks at 2
        // and 5.
        var upper = marks.FirstOrDefault(m => m > lower, marks[^1]);
        // Guards the case where the upper fallback does not lie past `lower`.
        return lower >= upper ? [] : [.. Enumerable.Range(lower, upper - lower + 1)];
    }

    /// <summary>
    /// Slides every time in the target by <paramref name="offset"/> seconds.
    /// The offset is limited so the earliest cue in the target stops at zero
    /// instead of going negative.
    /// </summary>
    public int ShiftTimes(TimeShiftTarget target, double offset)
    {
        var indices = TimeShiftIndices(target);
        if (indices.Count == 0 || !double.IsFinite(offset))
            return 0;
        // Times are measured from the earliest start in the target, not the first index.
        var min = indices.Min(i => cues[i].Start);
        // Capping a negative offset at -min stops the earliest cue exactly at 0; for example an
        // offset of -5 on a target starting at 3 becomes -3.
        var effective = Math.Max(offset, -min);
        // A target already at 0 and shifted earlier becomes a no-op and records no undo step.
        if (effective == 0)
            return 0;
        Undoable(() =>
        {
            foreach (var i in indices)
                cues[i] = cues[i] with { Start = Math.Max(0, cues[i].Start + effective), End = Math.Max(0, cues[i].End + effective) };
        });
        return indices.Count;
    }

    /// <summary>
    /// Moves the target so its EARLIEST cue starts at <paramref name="newStart"/>
    /// seconds (never negative), and the rest of the set tracks the move.
    /// </summary>
    public int ShiftTimesToNewStart(TimeShiftTarget target, double newStart)
    {
        var indices = TimeShiftIndices(target);
        if (indices.Count == 0 || !double.IsFinite(newStart))
            return 0;
        var min = indices.Min(i => cues[i].Start);
        // Goes through ShiftTimes and recomputes the target there, so the clamping rules and the
        // single undo step are the same.
        return ShiftTimes(target, Math.Max(0, newStart) - min);
    }

    /// <summary>
    /// Multiplies every cue time by <paramref name="factor"/> (frame-rate
    /// fixes). Whole document only - a factor applied to a subset has no
    /// defensible meaning.
    /// </summary>
    public int ScaleTimes(double factor)
    {
        // A factor of exactly 1 would record an undo step that changes nothing, so it is rejected
        // along with non-positive and non-finite values.
        if (!double.IsFinite(factor) || factor <= 0 || factor == 1 || cues.Count == 0)
            return 0;
        Undoable(() =>
        {
            for (int i = 0; i < cues.Count; i++)
                cues[i] = cues[i] with { Start = Math.Max(0, cues[i].Start * factor), End = Math.Max(0, cues[i].End * factor) };
        });
        return cues.Count;
    }

    /// <summary>End of the last cue, 0 on an empty document; for "set to end" actions.</summary>
    public double LastCueEnd => cues.Count <= 0 ? 0 : cues[^1].End;

    public TimelineFixResult RemoveOverlaps() => ApplyTimelineFix(0);
    public TimelineFixResult EnforceMinimumGap() => ApplyTimelineFix(MinimumCueGap);

    /// <summary>
    /// Resolves every place a cue runs into a later one, in one undoable step.
    /// A cue that would be left with no span is left alone and counted in
    /// <see cref="TimelineFixResult.Skipped"/>.
    /// </summary>
    private TimelineFixResult ApplyTimelineFix(double gap)
    {
        // A gap of 0 only removes overlaps; a positive gap also pulls ends back from cues that
        // merely touch.
        if (!double.IsFinite(gap) || cues.Count < 2)
            return new(0, 0);
        var pending = new List<(int Index, double End)>();
        int skipped = 0;
        for (int i = 0; i < cues.Count - 1; i++)
        {
            // Only the current cue's end moves; the next cue's start is never changed, so fixes
            // cannot cascade.
            var target = cues[i + 1].Start - gap;
            if (cues[i].End <= target)
                continue;
            // Trimming to or before the start would leave no span, so the cue is counted and left
            // overlapping.
            if (target <= cues[i].Start)
                skipped++;
            else
                pending.Add((i, target));
        }
        if (pending.Count == 0)
            return new(0, skipped);
        Undoable(() =>
        {
            foreach (var (i, end) in pending)
                cues[i] = cues[i] with { End = end };
        });
        return new(pending.Count, skipped);
    }

    private sealed record Snapshot(List<SubtitleCue> Cues, HashSet<Guid> Selected, Guid? Anchor);

    // Every edit that belongs in undo history goes through here; selection-only
    // changes do not go through here, so clicking cues never dirties the file.
    private bool Undoable(Action mutate)
    {
        // The snapshot is taken before the mutation runs and pushed only afterwards, so a mutation
        // that throws leaves undo and redo as they were; the half-applied cue list is not rolled
        // back.
        var before = Take();
        mutate();
        undo.Add(before);
        // Only the oldest snapshot is dropped, so history holds at most UndoLimit steps; with a
        // limit of 200, the 201st edit forgets the first.
        if (undo.Count > UndoLimit)
            undo.RemoveAt(0);
        // Any new edit discards redo, since the redone states would no longer follow from the
        // current one.
        redo.Clear();
        // Selection is always reported too, because most edits replace cues with new ids or clear
        // the selection inside the mutation.
        Changed?.Invoke(DocumentChange.Cues | DocumentChange.Selection);
        return true;
    }

    /// <summary>
    /// Copies of the list and set, not references, so later edits cannot reach into a stored
    /// snapshot; the cues themselves are shared, which relies on edits replacing cues with `with`
    /// rather than changing them in place.
    /// </summary>
    private Snapshot Take() => new([.. cues], [.. selected], anchor);

    private void Restore(Snapshot s)
    {
        cues.Clear();
        cues.AddRange(s.Cues);
        selected.Clear();
        selected.UnionWith(s.Selected);
        anchor = s.Anchor;
    }

    public void Undo()
    {
        if (undo.Count == 0)
            return;
        var previous = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        // The current state goes onto redo before the restore overwrites it, so Redo can return to
        // exactly this point.
        redo.Add(Take());
        Restore(previous);
        Changed?.Invoke(DocumentChange.Cues | DocumentChange.Selection);
    }

    public void Redo()
    {
        if (redo.Count == 0)
            return;
        var next = redo[^1];
        redo.RemoveAt(redo.Count - 1);
        // Mirror of Undo: the current state goes onto undo first so redoing can itself be undone;
        // this push is not trimmed to UndoLimit.
        undo.Add(Take());
        Restore(next);
        Changed?.Invoke(DocumentChange.Cues | DocumentChange.Selection);
    }

    private int IndexOf(Guid id) => cues.FindIndex(cue => cue.Id == id);

    public SubtitleCue? Find(Guid id)
    {
        var i = IndexOf(id);
        return i < 0 ? null : cues[i];
    }

    public void SelectCue(Guid id, bool extendingSelection, bool togglingSelection)
    {
        var index = IndexOf(id);
        if (index < 0)
            return;
        // Shift-click only extends when the anchor still exists; otherwise it acts as a plain or
        // toggling click.
        if (extendingSelection && anchor is { } a && IndexOf(a) is var anchorIndex and >= 0)
        {
            var from = Math.Min(anchorIndex, index);
            var to = Math.Max(anchorIndex, index);
            // The range is in document order, not on-screen order, so under a filter or sort it
            // can select hidden cues.
            var range = cues.Skip(from).Take(to - from + 1).Select(c => c.Id);
            // Shift with toggle adds the range to the existing selection; shift alone replaces it.
            // The anchor does not move.
            if (!togglingSelection)
                selected.Clear();
            selected.UnionWith(range);
            Changed?.Invoke(DocumentChange.Selection);
            return;
        }
        if (togglingSelection)
        {
            ToggleSelection(id);
            return;
        }
        selected.Clear();
        selected.Add(id);
        anchor = id;
        Changed?.Invoke(DocumentChange.Selection);
    }

    public void ToggleSelection(Guid id)
    {
        if (IndexOf(id) < 0)
            return;
        if (!selected.Remove(id))
            selected.Add(id);
        anchor = id;
        Changed?.Invoke(DocumentChange.Selection);
    }

    public void SelectAll()
    {
        // Every cue the user can currently see, so the action acts on exactly
        // the filtered set rather than the hidden remainder. Equals the full
        // list under the default filter, so behavior is unchanged there.
        selected.Clear();
        selected.UnionWith(DisplayCues.Select(c => c.Id));
        Changed?.Invoke(DocumentChange.Selection);
    }

    public void ClearSelection()
    {
        if (selected.Count == 0 && anchor is null)
            return;
        selected.Clear();
        anchor = null;
        Changed?.Invoke(DocumentChange.Selection);
    }

    public void SetSelection(IEnumerable<Guid> ids, Guid? lastClicked)
    {
        // A replacement (a marquee sweep) rather than ctrl-click's toggle, so
        // ids of cues that no longer exist are dropped rather than carried
        // along. The anchor moves to the last clicked id when it is selected,
        // and is cleared when it falls out of the selection. Reports the
        // change only when the effective selection actually differs.
        var wanted = ids.Where(id => IndexOf(id) >= 0).ToHashSet();
        var changed = !wanted.SetEquals(selected);
        selected.Clear();
        selected.UnionWith(wanted);
        if (lastClicked is { } last && wanted.Contains(last))
            anchor = last;
        else if (anchor is { } a && !wanted.Contains(a))
            anchor = null;
        if (changed)
            Changed?.Invoke(DocumentChange.Selection);
    }

    public Guid? MoveSelection(bool down)
    {
        // Over what the user can see, matching SelectAll - stepping onto a
        // hidden, filtered-out neighbor would leave the user seeing no
        // selection change at all.
        var display = DisplayCues;
        if (display.Count == 0)
            return null;
        int? index = null;
        // A single selection steps from its row; none, or several, jumps to the first or last
        // visible row.
        if (selected.Count == 1)
        {
            var selectedId = selected.First();
            for (int i = 0; i < display.Count; i++)
                if (display[i].Id == selectedId) { index = i; break; }
        }
        // Clamped rather than wrapped: the selection rests at the top/bottom
        // row instead of jumping past the end.
        var target = index is { } found
            ? Math.Clamp(found + (down ? 1 : -1), 0, display.Count - 1)
            : (down ? 0 : display.Count - 1);
        var newId = display[target].Id;
        SelectCue(newId, false, false);
        return newId;
    }

    public Guid? CueIdAt(double time)
    {
        foreach (var cue in cues)
            if (time >= cue.Start && time < cue.End)
                return cue.Id;
        return null;
    }

    public string? ActiveCueText(double time, SubtitleExportMode mode = SubtitleExportMode.Bilingual)
    {
        var id = CueIdAt(time);
        return id is null ? null : SubtitleExportModes.DisplayText(Find(id.Value), mode, Punctuation);
    }

    public AssCue? ActiveAssCue(double time, SubtitleExportMode mode)
    {
        var id = CueIdAt(time);
        var cue = id is { } c ? Find(c) : null;
        return cue is null ? null : ToAssCue(cue, mode);
    }

    public AssCue? NextAssCue(double time, SubtitleExportMode mode)
    {
        // The first later start in list order, which is the soonest only while cues are kept in
        // time order.
        var cue = cues.FirstOrDefault(c => c.Start > time);
        return cue is null ? null : ToAssCue(cue, mode);
    }

    private AssCue ToAssCue(SubtitleCue cue, SubtitleExportMode mode)
    {
        var (primary, secondary) = SubtitleExportModes.DisplayLines(cue, mode, Punctuation);
        return new AssCue(cue.Start, cue.End, primary, secondary);
    }

    public IReadOnlyList<AssCue> AssCues(SubtitleExportMode mode) =>
        cues.Select(c => ToAssCue(c, mode)).ToList();

    public bool HasAnyTranslatedCue => cues.Any(c => c.HasTranslation);

    private IReadOnlySet<int> MarkedIndices =>
        Enumerable.Range(0, cues.Count).Where(i => cues[i].IsMarked).ToHashSet();

    public string ExportSrt(SubtitleExportMode mode) => SrtParser.Serialize(
        cues.Select(c => new SrtCue(c.Start, c.End, SubtitleExportModes.DisplayText(c, mode, Punctuation))), MarkedIndices);

    /// <summary>
    /// The document's cues as plain text in document order, one block per cue
    /// separated by blank lines.
    /// </summary>
    public string ExportText(SubtitleExportMode mode) =>
        string.Join("\n\n", cues.Select(c => SubtitleExportModes.DisplayText(c, mode, Punctuation)));

    /// <summary>
    /// The selected cues as an SRT snippet, in document order, carrying each cue's
    /// marked flag; null when nothing is selected.
    /// </summary>
    public string? SelectedCuesAsSrt()
    {
        var chosen = cues.Where(c => selected.Contains(c.Id)).ToList();
        return chosen.Count == 0
            ? null
            : SrtParser.Serialize(
                chosen.Select(c => new SrtCue(c.Start, c.End, c.Text)),
                chosen.Select((c, i) => (c.IsMarked, i)).Where(t => t.IsMarked).Select(t => t.i).ToHashSet());
    }

    public Guid? LastSelectedInOrder()
    {
        for (var i = cues.Count - 1; i >= 0; i--)
            if (selected.Contains(cues[i].Id))
                return cues[i].Id;
        return null;
    }
}
