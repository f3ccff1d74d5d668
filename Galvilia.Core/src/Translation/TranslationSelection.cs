using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Translation;

/// <summary>
/// Which cues a translation run covers: every selected cue, in time order, and the
/// first cue of each maximal contiguous run of selected cues.
/// </summary>
public sealed record TranslationSelection(
    IReadOnlyList<SubtitleCue> Cues,
    IReadOnlySet<Guid> RunStarts)
{
    /// <param name="allCues">Every cue, in time order.</param>
    /// <param name="selectedIds">The cues to translate.</param>
    public static TranslationSelection From(
        IReadOnlyList<SubtitleCue> allCues, IReadOnlySet<Guid> selectedIds)
    {
        // Cues keep the order of allCues, not the order of the selected set.
        var cues = new List<SubtitleCue>();
        var runStarts = new HashSet<Guid>();
        var previousWasSelected = false;
        foreach (var cue in allCues)
        {
            // Ids in selectedIds that match no cue are silently ignored.
            var selected = selectedIds.Contains(cue.Id);
            if (selected)
            {
                cues.Add(cue);
                // A selected cue after an unselected one, or first in the list, starts a new run;
                // for the selection 1,2,4 among cues 1 to 5, runs start at 1 and 4.
                if (!previousWasSelected)
                {
                    runStarts.Add(cue.Id);
                }
            }
            // Updated for unselected cues too, so any gap ends the current run.
            previousWasSelected = selected;
        }
        // An empty selection gives empty cues and no run starts.
        return new TranslationSelection(cues, runStarts);
    }
}
