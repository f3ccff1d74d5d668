namespace Galvilia.App.Localization;

/// <summary>
/// One option of a picker: a value and its label, read from the label source on every read so it
/// follows the interface language. <see cref="ToString"/> returns the label.
/// </summary>
public sealed class Choice<T>(T value, Func<string> label) : LocalizedObservable
{
    public T Value { get; } = value;

    public string Label => label();

    public override string ToString() => Label;
}

/// <summary>Builds pickers whose label is an item's name followed by its kind ("DeepL · 机器翻译").</summary>
public static class NamedChoice
{
    public static IReadOnlyList<Choice<T>> From<T>(IEnumerable<T> items, Func<T, string> name, Func<T, string> kind) =>
        [.. items.Select(item => new Choice<T>(item, () => string.IsNullOrEmpty(kind(item)) ? name(item) : $"{name(item)} · {kind(item)}"))];
}
