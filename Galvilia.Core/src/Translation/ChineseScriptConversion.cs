using System.Text;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>简繁转换。</summary>
public static partial class ChineseScriptConversion
{
    /// <summary>目标是中文时怎么处理简繁。批量会话按名字存盘，名字不要改。</summary>
    public enum Mode
    {
        None,
        SimplifiedToTraditional,
        Idiomatic,
    }

    /// <summary>转换方向。</summary>
    public enum Direction
    {
        SimplifiedToTraditional,
        TraditionalToSimplified,
    }

    /// <summary>At least this share of the letters must be Han ideographs for the source to count as Chinese.</summary>
    private const double MinimumHanShare = 0.7;

    /// <summary>Character tables (OpenCC's, first choice of each character), loaded on first use; null when the resource is missing.</summary>
    private static readonly Lazy<Dictionary<int, string>?> ToTraditional = new(() => LoadTable("STCharacters.txt"));
    private static readonly Lazy<Dictionary<int, string>?> ToSimplified = new(() => LoadTable("TSCharacters.txt"));

    /// <summary>The order the script-mode pickers list.</summary>
    public static IReadOnlyList<Mode> Modes { get; } = [Mode.None, Mode.SimplifiedToTraditional, Mode.Idiomatic];

    /// <summary>
    /// Converts character by character; characters without an entry stay as they are.
    /// Returns <c>null</c> when the table cannot be loaded, so callers keep the input.
    /// </summary>
    public static string? Convert(string text, Direction direction)
    {
        var table = (direction == Direction.SimplifiedToTraditional ? ToTraditional : ToSimplified).Value;
        if (table is null) return null;
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length;)
        {
            if (Rune.DecodeFromUtf16(text.AsSpan(i), out var rune, out var length) != System.Buffers.OperationStatus.Done)
                length = 1;
            if (table.TryGetValue(rune.Value, out var mapped)) sb.Append(mapped);
            else sb.Append(text, i, length);
            i += length;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The direction when the target is one Chinese variant and the source text is Chinese (mostly Han
    /// letters), so the two differ only in script; <c>null</c> otherwise.
    /// </summary>
    public static Direction? DirectionFor(IEnumerable<string> texts, string targetLanguageName)
    {
        if (TranslationLanguageCatalog.Match(targetLanguageName) is not { IsChinese: true } target) return null;
        int letters = 0, han = 0;
        foreach (var text in texts)
            foreach (var rune in text.EnumerateRunes())
            {
                if (!Rune.IsLetter(rune)) continue;
                letters++;
                if (rune.Value is >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x3134F)
                    han++;
            }
        if (letters == 0 || han < letters * MinimumHanShare) return null;
        return target.Id == "zh-Hant" ? Direction.SimplifiedToTraditional : Direction.TraditionalToSimplified;
    }

    /// <summary>
    /// Whether a script-only difference is converted here instead of by the provider: always for
    /// 只转字形, and for 连用词一起改 when the provider cannot rewrite the wording (DeepL).
    /// </summary>
    public static bool UsesLocalConversion(Mode mode, TranslationProviderId provider) => mode switch
    {
        Mode.SimplifiedToTraditional => true,
        Mode.Idiomatic => !TranslationProviders.CanRewriteChineseScript(provider),
        _ => false,
    };

    public static string Label(Direction direction) => direction == Direction.SimplifiedToTraditional
        ? Loc.L("简转繁")
        : Loc.L("繁转简");

    public static string Title(Mode mode) => mode switch
    {
        Mode.SimplifiedToTraditional => Loc.L("只转字形"),
        Mode.Idiomatic => Loc.L("字形和用词一起改"),
        _ => Loc.L("照常翻译"),
    };

    public static string DisplayName(Mode mode) => Title(mode);

    /// <summary>Who does the work: this machine for free, or the translation service.</summary>
    public static string Kind(Mode mode) => mode == Mode.SimplifiedToTraditional
        ? Loc.L("本机转换，不花钱")
        : Loc.L("翻译服务");

    public static string Hint(Mode mode) => mode switch
    {
        Mode.SimplifiedToTraditional => Loc.L("原文只差简繁时，在本机直接转换字形，用词不变，不花翻译额度。"),
        Mode.Idiomatic => Loc.L("原文只差简繁时，交给翻译服务连用词一起改成目标地区的说法，会花翻译额度。"),
        _ => Loc.L("不单独处理简繁，原文照常交给翻译服务。"),
    };

    /// <summary>Reads a tab-separated table ("from\tto" per line, <c>#</c> lines are comments).</summary>
    private static Dictionary<int, string>? LoadTable(string name)
    {
        using var stream = typeof(ChineseScriptConversion).Assembly.GetManifestResourceStream("Galvilia.Core.Translation." + name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var table = new Dictionary<int, string>();
        while (reader.ReadLine() is { } line)
        {
            var tab = line.IndexOf('\t');
            if (tab > 0 && !line.StartsWith('#'))
                table[char.ConvertToUtf32(line, 0)] = line[(tab + 1)..];
        }
        return table;
    }
}
