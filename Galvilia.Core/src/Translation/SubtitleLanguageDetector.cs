using System.Text.RegularExpressions;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// The second rule of the language skip: ask the subtitle its own language — the cue
/// texts, never the file — and answer yes only when the words, their script, and the chosen target
/// language and variant all agree. The decision runs once per run over the whole translatable
/// group, never per file; it never edits a byte — the cues pass through untouched.
///
/// Two questions, asked separately: does this text look like the target language and variant at
/// all (language, script), and does the guess hold on every block of it (stability)?
///
/// Script is checked *before* the language votes, either decisive: a non-Latin target can't match
/// on language alone when Latin text dominates.
/// </summary>
public static class SubtitleLanguageDetector
{
	/// <summary>Under this much effective text there is no decision at all: the skip does not fire
	/// and no warning is shown.</summary>
	public const int MinimumEffectiveCharacters = 80;

	/// <summary>The first block must carry this much text of its own before it is judged.</summary>
	public const int MinimumBlockCharacters = 60;

	/// <summary>Below this confidence the verdict is 不确定 and translation proceeds.</summary>
	public const double MinimumConfidence = 0.9;

	/// <summary>At least this share of letters must be in the target language's script.</summary>
	public const double MinimumTargetScriptShare = 0.7;

	/// <summary>No script other than the target's may exceed this share of the letters.</summary>
	public const double MaximumForeignScriptShare = 0.1;

	/// <summary>Bracketed sound/music labels, half- and full-width brackets, tags, and symbols.</summary>
	private static readonly Regex[] Annotations =
	[
		new(@"\[[^\]]*\]"),
		new(@"\([^\)]*\)"),
		new("（[^）]*）"),
		new(@"<[^>]*>"),
		new(@"\{[^\}]*\}"),
		new("[♪♫→…—–-]")
	];

	/// <summary>The target-script buckets.</summary>
	private enum Script
	{
		Cjk,
		Latin,
		Cyrillic,
		Other
	}

	/// <summary>
	/// Why the run's source text is the target language itself, or null to translate normally.
	/// <paramref name="cueTexts"/> is every translatable cue of the whole group;
	/// <paramref name="targetLanguageName"/> is the chosen language's name.
	/// </summary>
	public static LocText? SkipNote(IEnumerable<string> cueTexts, string targetLanguageName, ILanguageIdentifier? identifier = null)
	{
		// An unknown target name means no decision, so translation goes ahead.
		var target = TranslationLanguageCatalog.Match(targetLanguageName);
		if (target is null) return null;
		identifier ??= LinguaLanguageIdentifier.Shared;
		// Cues that are empty after cleaning drop out, so they neither add letters nor form
		// blocks.
		var cleanedCues = cueTexts.Select(EffectiveText).Where(t => t.Length > 0).ToList();
		var whole = string.Join("\n", cleanedCues);
		// Counts letters, not characters, so spaces and digits don't reach the 80 threshold.
		if (LetterCount(whole) < MinimumEffectiveCharacters) return null;
		// The whole text is judged first; the per-block checks below only run when that passes.
		if (!MatchesTarget(whole, target, identifier)) return null;
		var blocks = MakeBlocks(cleanedCues);
		if (blocks.Count == 0) return null;
		// Every block must speak the target language on its own.
		foreach (var block in blocks)
			if (!MatchesTarget(block, target, identifier)) return null;
		// Every return before this means translate; only a full agreement gives the note.
		return LocText.Lf("源语言与目标语言相同（{0}），已跳过翻译", target.DisplayName);
	}

	/// <summary>True when the text reads as the target language and variant: script ratios, a
	/// confident language vote (Chinese votes merge the two variants), and — for the two Chinese
	/// variants — agreement with that variant.</summary>
	public static bool MatchesTarget(string text, TranslationLanguage target, ILanguageIdentifier identifier)
	{
		if (!ScriptAgrees(text, target)) return false;
		var verdict = identifier.Top(text);
		if (verdict is null || verdict.Value.Confidence < MinimumConfidence) return false;
		// The detector returns "zh" for both variants; the variant is then decided by conversion.
		var expected = target.IsChinese ? "zh" : target.Id;
		if (!string.Equals(verdict.Value.TwoLetterCode, expected, StringComparison.OrdinalIgnoreCase)) return false;
		return ChineseScriptAgrees(text, target);
	}

	/// <summary>For a Chinese variant, conversion decides: text that the wanted variant's own
	/// conversion changes still writes the other variant somewhere. Non-Chinese targets pass.</summary>
	public static bool ChineseScriptAgrees(string text, TranslationLanguage target) => target.Id switch
	{
		"zh-Hans" => ChineseScriptConversion.Convert(text, ChineseScriptConversion.Direction.TraditionalToSimplified) is { } s && s == text,
		"zh-Hant" => ChineseScriptConversion.Convert(text, ChineseScriptConversion.Direction.SimplifiedToTraditional) is { } t && t == text,
		_ => true
	};

	private static Script ScriptOf(int codePoint)
	{
		// Hangul Jamo, kana, CJK Extension A, unified ideographs, Hangul syllables and
		// compatibility ideographs all count as CJK, so Japanese and Korean share Chinese's
		// bucket.
		if (codePoint is >= 4352 and <= 4607 or >= 12352 and <= 12543 or >= 13312 and <= 19903
			or >= 19968 and <= 40959 or >= 44032 and <= 55215 or >= 63744 and <= 64255)
			return Script.Cjk;
		// Latin-1 letters through Latin Extended-B and Latin Extended Additional; plain ASCII
		// letters are caught below.
		if (codePoint is >= 192 and <= 591 or >= 7680 and <= 7935)
			return Script.Latin;
		if (codePoint is >= 1024 and <= 1279)
			return Script.Cyrillic;
		if (codePoint is >= 97 and <= 122 or >= 65 and <= 90)
			return Script.Latin;
		return Script.Other;
	}

	private static Script ExpectedScript(TranslationLanguage target) => target.Id switch
	{
		"zh-Hans" or "zh-Hant" or "ja" or "ko" => Script.Cjk,
		"ru" => Script.Cyrillic,
		"ar" or "el" or "th" => Script.Other,
		_ => Script.Latin
	};

	private static IEnumerable<int> Letters(string text)
	{
		foreach (var rune in text.EnumerateRunes())
		{
			var category = System.Text.Rune.GetUnicodeCategory(rune);
			// Combining marks count as letters, so accented text written with separate marks is
			// not undercounted.
			if (category is System.Globalization.UnicodeCategory.UppercaseLetter
				or System.Globalization.UnicodeCategory.LowercaseLetter
				or System.Globalization.UnicodeCategory.TitlecaseLetter
				or System.Globalization.UnicodeCategory.ModifierLetter
				or System.Globalization.UnicodeCategory.OtherLetter
				or System.Globalization.UnicodeCategory.NonSpacingMark
				or System.Globalization.UnicodeCategory.SpacingCombiningMark
				or System.Globalization.UnicodeCategory.EnclosingMark)
				yield return rune.Value;
		}
	}

	public static int LetterCount(string text) => Letters(text).Count();

	private static bool ScriptAgrees(string text, TranslationLanguage target)
	{
		var expected = ExpectedScript(target);
		// No script bucket for the target (Greek, Arabic, Thai): the language vote alone would
		// accept anything misread as that language, so such a target never matches.
		if (expected == Script.Other) return false;
		// One slot per Script value, indexed by the enum's value.
		var counts = new int[4];
		var total = 0;
		foreach (var cp in Letters(text))
		{
			counts[(int)ScriptOf(cp)]++;
			total++;
		}
		if (total == 0) return false;
		// For example, 75 CJK letters out of 100 give 0.75 and pass; 65 out of 100 fail.
		if (counts[(int)expected] / (double)total < MinimumTargetScriptShare) return false;
		for (var s = 0; s < counts.Length; s++)
			if (s != (int)expected && counts[s] / (double)total > MaximumForeignScriptShare) return false;
		return true;
	}

	/// <summary>The words behind one cue: annotations, markers, and symbols removed.</summary>
	public static string EffectiveText(string? raw)
	{
		var text = raw ?? "";
		foreach (var pattern in Annotations)
			text = pattern.Replace(text, " ");
		return text.Trim();
	}

	/// <summary>Consecutive cleaned cues grouped into blocks of at least
	/// <see cref="MinimumBlockCharacters"/> effective characters each; a short trailing remainder
	/// joins the last block.</summary>
	public static List<string> MakeBlocks(IReadOnlyList<string> cleanedCues)
	{
		var blocks = new List<string>();
		var current = new List<string>();
		var count = 0;
		foreach (var cue in cleanedCues)
		{
			current.Add(cue);
			count += LetterCount(cue);
			// With 60 as the limit, cues of 40, 30 and 20 letters close a block at 70; the 20
			// starts the next.
			if (count >= MinimumBlockCharacters)
			{
				blocks.Add(string.Join("\n", current));
				current.Clear();
				count = 0;
			}
		}
		if (current.Count > 0)
		{
			var remainder = string.Join("\n", current);
			// Fewer than 60 letters in total still make one block, so there is always one block
			// when there are cues.
			if (blocks.Count == 0) blocks.Add(remainder);
			else blocks[^1] += "\n" + remainder;
		}
		return blocks;
	}
}
