using Lingua;

namespace Galvilia.Core.Translation;

/// <summary>
/// The shipped identifier: Lingua-net's low-accuracy detector over the subtitle's own words.
/// One shared detector, lazily built once and guarded by a lock; each evaluation computes a
/// fresh confidence map and keeps no text.
///
/// reference: https://github.com/pemistahl/lingua-net-examples/blob/main/README.md#loading-word-language-models-on-demand
/// </summary>
public sealed class LinguaLanguageIdentifier : ILanguageIdentifier
{
	/// <summary>Shared so one run builds the models (and pays the load time) at most once.</summary>
	public static LinguaLanguageIdentifier Shared { get; } = new();

	private readonly object gate = new();
	private LanguageDetector? detector;

	public (string TwoLetterCode, double Confidence)? Top(string text)
	{
		lock (gate)
		{
			// Built on first use under the lock, so concurrent callers share one detector; Unload
			// resets it to be built again.
			detector ??= LanguageDetectorBuilder.FromAllLanguages().WithLowAccuracyMode().Build();
			// The confidence values are ordered, highest first, so the first entry is the top
			// guess; an empty result defaults to a zero value.
			var top = detector.ComputeLanguageConfidenceValues(text).FirstOrDefault();
			// A text with no support for any language scores every candidate 0 — no decision at all.
			if (top.Value <= 0) return null;
			return (LanguageInfo.IsoCode6391(top.Key).ToString().ToLowerInvariant(), top.Value);
		}
	}

	/// <summary>Drops the loaded models once the run that built them is done.</summary>
	public void Unload()
	{
		lock (gate)
		{
			detector?.UnloadLanguageModels();
			// Cleared after unloading so the next Top builds the models afresh.
			detector = null;
		}
	}
}
