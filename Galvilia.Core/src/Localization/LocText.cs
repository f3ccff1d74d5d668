using Galvilia.Core.Ffmpeg;

namespace Galvilia.Core.Localization;

/// Displayed text that still knows which catalog entry made it, so it renders in whatever language
/// is current each time it is turned into a string.
public sealed class LocText
{
    /// <summary>
    /// Runs on every ToString, never once at construction.
    /// </summary>
    readonly Func<string> render;

    LocText(Func<string> render) => this.render = render;

    /// Text rendered by `render` at the current language.
    public static LocText Of(Func<string> render) => new(render);

    /// <summary>
    /// The lookup is deferred, so text built before a language switch shows the new language.
    /// </summary>
    public static LocText L(string key) => new(() => Loc.L(key));

    /// An entry with holes, formatted each time it is rendered.
    public static LocText Lf(string key, params object[] args) => new(() => Loc.Lf(key, args));

    /// <summary>
    /// Concatenation is deferred too. A null side contributes nothing.
    /// </summary>
    public static LocText operator +(LocText? a, LocText? b) => new(() => a?.ToString() + b?.ToString());
    public static LocText operator +(LocText? a, string? b) => new(() => a?.ToString() + b);
    public static LocText operator +(string? a, LocText? b) => new(() => a + b?.ToString());

    /// Text with no catalog entry behind it — a path, a number rendered by a formatter.
    public static LocText Fixed(string text) => new(() => text);

    /// `Fixed(text)` or `null`.
    public static LocText? FixedOrNull(string? text) => text == null ? null : Fixed(text);

    public override string ToString() => render();

    public static implicit operator string?(LocText? text) => text?.ToString();
}
