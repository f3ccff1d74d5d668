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
