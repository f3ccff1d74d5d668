using Galvilia.App.Localization;

namespace Galvilia.App.ViewModels;

/// <summary>
/// One "Limit resolution" option: a pixel cap (<see langword="null"/> = original size) plus its label, read from the label source
/// each time it is asked for, so it follows the active language. <see cref="ToString"/> returns the label.
/// </summary>
public sealed class ResolutionChoice : LocalizedObservable
{
    private Func<string> labelSource;

    public ResolutionChoice(Func<string> label, int? value)
    {
        labelSource = label;
        Value = value;
    }

    /// <summary>
    /// Evaluated on every read rather than cached, so a language switch changes the label without
    /// rebuilding the choice.
    /// </summary>
    public string Label => labelSource();

    public int? Value { get; }

    public override string ToString() => Label;
}
