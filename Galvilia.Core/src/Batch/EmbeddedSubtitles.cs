using System.Text.Json;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Batch;

/// <summary>
/// Pick a video's own subtitle stream for the embedded-subtitles route (the "内嵌" option of the
/// 字幕 ▼ menu), then pull it out with ffmpeg so the normal from-file pipeline — load,
/// clean, translate — takes over with an ordinary .srt.
/// </summary>
public static class EmbeddedSubtitles
{
	/// <summary>A subtitle codec whose stream rides in a text container we can re-packetize to SRT.</summary>
	public static IReadOnlySet<string> TextCodecs { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"subrip", "srt", "ass", "ssa", "mov_text", "webvtt", "text"
	};

	/// <summary>
	/// Both checks are needed: a text codec name alone does not make a stream a subtitle, and only
	/// these codecs can be re-packetized to SRT.
	/// </summary>
	public static bool IsText(StreamInfo s) => s.CodecType == "subtitle" && TextCodecs.Contains(s.CodecName);

	/// <summary>
	/// Preference among the text subtitle streams:
	///   1. not forced
	///   2. preferred language (the video's own first audio track)
	///   3. default flag
	///   4. container order
	/// Ranked by a `ThenBy` chain, not one weighted key: the truths are ordinal, and sums are where
	/// the silent tie-break bugs hide.
	/// </summary>
	public static StreamInfo? PickTrack(IEnumerable<StreamInfo> streams, string? preferredLanguage)
	{
		// Normalized once so "zho" and "chi" rank as the same language, and "und" or blank gives
		// no preference at all.
		var preferred = NormalizedLanguage(preferredLanguage);
		// The index comes from the first Select, so it counts only subtitle streams and keeps
		// container order across the text filter; it is the last tie-break, so the result is
		// deterministic.
		return streams
			.Where(s => s.CodecType == "subtitle")
			.Select((s, order) => (s, order))
			.Where(t => IsText(t.s))
			.OrderBy(t => t.s.IsForced != false ? 1 : 0)
			.ThenBy(t => preferred != null && NormalizedLanguage(t.s.Language) == preferred ? 0 : 1)
			.ThenBy(t => t.s.IsDefault ? 0 : 1)
			.ThenBy(t => t.order)
			.Select(t => (StreamInfo?)t.s)
			.FirstOrDefault();
	}

	/// <summary>Convenience over a probe: the default (or else the first) audio stream's language
	/// is the preference.</summary>
	public static StreamInfo? PickTrack(MediaInfo info)
	{
		// With no audio stream the preference is null and ranking falls to the forced, default and
		// order keys.
		var audio = info.AudioStreams.FirstOrDefault(a => a.IsDefault) ?? info.AudioStreams.FirstOrDefault();
		return PickTrack(info.Streams, audio?.Language);
	}

	/// <summary>True when the container carries subtitles but none of them is a text codec we can
	/// extract, so the caller can give a reason instead of doing nothing.</summary>
	public static bool HasOnlyGraphic(MediaInfo info) =>
		info.Streams.Any(s => s.CodecType == "subtitle") && !info.Streams.Any(IsText);

	/// <summary>
	/// Null, blank or "und" all mean no language, so such a track never wins the language rank
	/// against a real one.
	/// </summary>
	public static string? NormalizedLanguage(string? raw)
	{
		var trimmed = raw?.Trim().ToLowerInvariant();
		if (string.IsNullOrEmpty(trimmed) || trimmed == "und") return null;
		// Folds the terminological and bibliographic ISO 639-2 codes for Chinese together, so "ZHO
		// " and "chi" compare equal.
		return trimmed == "zho" ? "chi" : trimmed;
	}

	/// <summary>
	/// Stream-copy the chosen track to a private SRT file under the per-run temp dir.
	/// Throws <see cref="ExtractException"/> when ffmpeg fails or the file has no cues — the
	/// SubtitleSourceResolver precedent (lease rollback lives at the caller). The probe said
	/// subrip/srt already, but we don't trust "already SRT": re-packetize via `-c:s subrip`, which
	/// normalizes timestamp format and tags.
	/// </summary>
	public static async Task<string> ExtractAsync(FfmpegPaths paths, string videoPath, int streamIndex, CancellationToken ct)
	{
		// A fresh GUID per call keeps two extractions from the same video from writing over each
		// other.
		var destination = Path.Combine(SubtitleRasterizer.TempDir(), $"embedded-{Guid.NewGuid():N}.srt");
		var result = await ProcessRunner.RunAsync(paths.FfmpegExe,
		[
			"-hide_banner", "-v", "error", "-y",
			"-i", videoPath,
			"-map", $"0:{streamIndex}",
			"-c:s", "subrip",
			"-f", "srt",
			destination
		], cancellationToken: ct, timeout: TimeSpan.FromMinutes(5)).ConfigureAwait(false);
		// Cancellation is checked before the exit code, so a cancelled run surfaces as
		// cancellation rather than as an extraction failure.
		if (result.WasCancelled)
		{
			TryDelete(destination);
			throw new OperationCanceledException(ct);
		}
		if (result.ExitCode != 0 || result.TimedOut)
		{
			TryDelete(destination);
			// Only the last 20 stderr lines go into the detail, which keeps the message bounded on
			// a noisy failure.
			throw new ExtractException(() => Loc.L("提取内嵌字幕失败"), string.Join('\n', result.StdErrLines.TakeLast(20)));
		}

		IReadOnlyList<SrtCue> cues;
		// A parse error counts as no cues, so it reaches the same empty-track error below instead
		// of a different exception.
		try { cues = SrtParser.Parse(SubtitleTextFile.ReadAllText(destination).Text); }
		catch (SrtParseException) { cues = []; }
		// A file whose cues hold only punctuation, tags or whitespace counts as empty too, not
		// only a file with zero cues.
		if (!cues.Any(c => c.Text.Any(char.IsLetterOrDigit)))
		{
			TryDelete(destination);
			throw new ExtractException(() => Loc.L("内嵌字幕轨提取出来是空的，没有可用的字幕内容"), $"stream {streamIndex}");
		}
		return destination;
	}

	private static void TryDelete(string path)
	{
		// Cleanup runs on the way to a throw; a failure here is swallowed so the original error is
		// the one reported.
		try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
	}

	/// <summary>Ffmpeg wouldn't rip out a clean SRT (graphic subs, no data, a broken container).
	/// Mirrors SubtitleRasterizer.RenderException: the outer text never names ffmpeg or a decoder;
	/// whoever wants the raw cause reads <see cref="Detail"/>.</summary>
	public sealed class ExtractException(Func<string> reason, string detail)
		: Exception(reason())
	{
		/// <summary>
		/// The reason stays as a delegate, so the text is resolved in the current UI language
		/// whenever it is read.
		/// </summary>
		public LocText Reason { get; } = LocText.Of(reason);
		public string Detail { get; } = detail;
	}
}
