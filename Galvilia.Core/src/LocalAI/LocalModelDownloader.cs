/*
 * Downloads a list of model files into one directory, picking among several mirror sources and
 * resuming from a "<dest>.partial" file after failures. DownloadFilesAsync checks free disk space,
 * skips files that already have the expected size and hands each remaining file to
 * DownloadFileAsync. That retry loop races short ranged probes against every source not yet
 * excluded, streams the rest of the file from the best one through FetchAsync, then checks size
 * and SHA-256 before moving the partial file into place. Classify maps each exception to an issue
 * and decides whether that source is retried or excluded. A per-file DataClock lets retries go on
 * for as long as bytes keep arriving.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace Galvilia.Core.LocalAI;

public sealed class LocalModelDownloader {
	/// <summary>
	/// Headroom demanded on top of the bytes still to fetch: with 2,000,000,000 bytes remaining,
	/// free space under 2,300,000,000 makes DownloadFilesAsync throw DiskFull before anything is
	/// written.
	/// </summary>
	public const long DiskMargin = 300_000_000;
	/// <summary>
	/// Classify matches this and ErrorHandleDiskFull against IOException.HResult, so a full disk
	/// ends the download instead of being retried as a network error.
	/// </summary>
	private const int ErrorDiskFull = unchecked((int)0x80070070);
	private const int ErrorHandleDiskFull = unchecked((int)0x80070027);

	public Action<string> Log { get; init; }
	/// <summary>
	/// Counted per file, and reset whenever a failed fetch still delivered new bytes.
	/// </summary>
	public int MaxRetries { get; init; } = 10;
	/// Once MaxRetries is used up, retrying still goes on until no data has arrived for this long.
	public TimeSpan GiveUpAfterNoData { get; init; } = TimeSpan.FromMinutes(5);
	/// <summary>
	/// FetchAsync uses this both as the deadline for response headers and as the limit for each
	/// single read, re-armed before every read.
	/// </summary>
	public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(90);
	/// <summary>
	/// Linear backoff step: with the default of 2 s, attempt 3 waits 6 s, and attempts beyond
	/// MaxRetries wait no longer than MaxRetries steps (20 s by default).
	/// </summary>
	public TimeSpan RetryDelayUnit { get; init; } = TimeSpan.FromSeconds(2);
	public IReadOnlyList<LocalModelSource> Sources { get; init; } = LocalModelSources.All;
	/// <summary>
	/// 4 &lt;&lt; 20 = 4,194,304 bytes requested from each source in a probe round.
	/// </summary>
	public long ProbeBytes { get; init; } = 4L << 20;
	/// <summary>
	/// One deadline for the whole probe round, not a separate one per source.
	/// </summary>
	public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(8);
	/// <summary>
	/// A null result means the free space is unknown, and DownloadFilesAsync then skips its disk
	/// check.
	/// </summary>
	public Func<string, long?> AvailableSpace { get; init; } = DefaultAvailableSpace;

	private readonly HttpMessageHandler handler;
	private readonly Func<LocalModelSource, LocalModelRepo, string, Uri> urlFor;

	public LocalModelDownloader(HttpMessageHandler handler = null, Func<LocalModelSource, LocalModelRepo, string, Uri> urlFor = null) {
		this.handler = handler;
		this.urlFor = urlFor ?? LocalModelSources.Url;
	}

	public Task DownloadAsync(LocalModelId id, LocalDownloadProgress progress, CancellationToken ct)
		=> DownloadFilesAsync(LocalModels.Directory(id), LocalModels.Files(id), progress, ct);

	public async Task DownloadFilesAsync(string directory, IReadOnlyList<LocalModelFile> files, LocalDownloadProgress progress, CancellationToken ct) {
		// The total includes files that are already complete, because the loop below reports them
		// through FinishFile.
		progress.SetTotal(files.Sum(f => f.Size));
		string PathOf(LocalModelFile f) => Path.Combine(directory, f.RelativePath.Replace('/', Path.DirectorySeparatorChar));
		// For each file not yet at full size this counts its size minus any usable partial length,
		// and a partial longer than the file counts as zero; a 1000-byte file with a 400-byte
		// partial adds 600.
		var remaining = files.Where(f => LocalModels.FileSize(PathOf(f)) != f.Size).Sum(f => f.Size - (LocalModels.FileSize(PathOf(f) + ".partial") is { } p && p <= f.Size ? p : 0));
		if (AvailableSpace(directory) is { } free && free < remaining + DiskMargin)
			throw new LocalModelDownloadException(LocalDownloadIssue.DiskFull(remaining + DiskMargin, free));
		try {
			Directory.CreateDirectory(directory);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			// Only the issue from Classify is used, so a denied directory surfaces as
			// NoWritePermission.
			throw new LocalModelDownloadException(Classify(e, false).Item1);
		}
		// One client serves every file in the list.
		using var http = CreateClient();
		foreach (var file in files) {
			ct.ThrowIfCancellationRequested();
			var dest = PathOf(file);
			if (LocalModels.FileSize(dest) == file.Size) {
				progress.FinishFile(file.Size);
				continue;
			}
			// A file at dest with the wrong size is removed; new bytes go to dest + ".partial" and
			// only replace dest once verified.
			TryDelete(dest);
			// RelativePath may contain '/', so nested folders are created per file.
			Directory.CreateDirectory(Path.GetDirectoryName(dest));
			try {
				await DownloadFileAsync(http, dest, file, progress, ct).ConfigureAwait(false);
			} catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) {
				progress.ResetCurrentFile();
				Log?.Invoke($"download {file.RelativePath} failed: {e.Message}");
				throw;
			}
			progress.FinishFile(file.Size);
		}
		// File sizes on disk are checked again after the loop, so a list that completed without
		// exceptions still ends in Incomplete if any size differs.
		if (files.Any(f => LocalModels.FileSize(PathOf(f)) != f.Size))
			throw new LocalModelDownloadException(LocalDownloadIssue.Incomplete);
	}

	/// Handler made by the host; production passes null and gets knobs tuned for multi-GB transfers where finding out a connection
	/// is dead in 30s instead of the default 100s beats a generous wall timeout. A test handler is disposed caller-side.
	private HttpClient CreateClient() => CreateHttpClient(handler);

	/// The client the downloader itself uses when given no handler; public so tests exercise the exact handler production uses
	/// instead of a hand-rolled mirror of its settings.
	public static HttpClient CreateHttpClient(HttpMessageHandler handler = null) {
		var used = handler ?? new SocketsHttpHandler {
			AllowAutoRedirect = true, MaxAutomaticRedirections = 10, ConnectTimeout = TimeSpan.FromSeconds(30),
		};
		var http = Core.About.GalviliaHttp.Create(used, handler == null);
		http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
		return http;
	}

	/// <summary>
	/// Each pass of the loop reads the partial length, probes and picks a source, fetches, then
	/// verifies. failures keeps the latest failure per source for the final error, excluded sources
	/// are never probed again for this file, and contributors are the sources that wrote bytes into
	/// the current partial file, so a bad hash can be blamed on them.
	/// </summary>
	private async Task DownloadFileAsync(HttpClient http, string dest, LocalModelFile file, LocalDownloadProgress progress, CancellationToken ct) {
		string partial = dest + ".partial";
		var clock = new DataClock();
		var failures = new Dictionary<LocalModelSource, LocalSourceFailure>();
		var excluded = new HashSet<LocalModelSource>();
		var contributors = new HashSet<LocalModelSource>();
		int attempt = 0;
		// Allows exactly one restart from zero after a resume point is rejected.
		bool freshRestartUsed = false;
		string reason = "start";
		while (true) {
			ct.ThrowIfCancellationRequested();
			long have = LocalModels.FileSize(partial) ?? 0;
			// A partial longer than the file cannot be a prefix of it, so it is discarded.
			if (have > file.Size) {
				TryDelete(partial);
				have = 0;
			}
			LocalModelSource? source = null;
			// When the partial already holds file.Size bytes no source is chosen and the pass goes
			// straight to verification.
			if (have < file.Size) {
				var untried = Sources.Where(s => !excluded.Contains(s)).ToList();
				if (untried.Count == 0)
					throw Combined(failures);
				var probes = await ProbeAsync(http, untried, file, have, ct).ConfigureAwait(false);
				bool raced = probes.Any(p => p.Complete);
				foreach (var p in probes)
					Log?.Invoke(ProbeLine(file, have, p, raced));
				// When some probe finished its full range, probes cut off by that race are not
				// failures, only slower.
				foreach (var p in probes.Where(p => !p.Ok && (!raced || !p.Cut))) {
					failures[p.Source] = new LocalSourceFailure(p.Source, p.Issue, $"{p.Issue.LogTag}: {p.Detail}");
					if (!p.Retryable)
						excluded.Add(p.Source);
				}
				// While resuming, a 206 source wins over any 200 source, because a 200 restarts
				// the file from zero: at have > 0 a 206 source at 5 MB/s beats a 200 source at 50
				// MB/s. At have == 0 only speed decides.
				var best = probes.Where(p => p.Ok).OrderByDescending(p => p.Ranged || have == 0).ThenByDescending(p => p.MBps).FirstOrDefault();
				if (best == null) {
					var issues = probes.Select(p => p.Issue).ToList();
					// A 416 on resume means the offset is no longer accepted; the partial is
					// dropped once and the next pass probes from byte 0 without counting an
					// attempt.
					if (have > 0 && !freshRestartUsed && issues.Any(i => i.Kind == LocalDownloadIssueKind.ResumeRangeExpired)) {
						freshRestartUsed = true;
						TryDelete(partial);
						progress.ResetCurrentFile();
						progress.SetNotice(LocalDownloadIssue.ResumeRangeExpired.RetryNotice(attempt, MaxRetries));
						reason = "resume point rejected (HTTP 416), restarting from 0";
						continue;
					}
					if (Sources.All(excluded.Contains))
						throw Combined(failures);
					attempt++;
					// Giving up needs both conditions: retries used up and no byte received for
					// GiveUpAfterNoData, measured from the last chunk or from the start of this
					// file.
					if (attempt > MaxRetries && clock.SinceData >= GiveUpAfterNoData)
						throw Combined(failures);
					progress.SetNotice(Primary(issues).RetryNotice(attempt, MaxRetries));
					// The longest Retry-After among the probes wins; null entries are skipped, and
					// when all are null the linear backoff applies.
					await Task.Delay(Backoff(attempt, issues.Max(i => i.RetryAfter)), ct).ConfigureAwait(false);
					reason = "no source reachable on the previous probe";
					continue;
				}
				source = best.Source;
				string rest = string.Join(", ", probes.Where(p => p != best).Select(p => !p.Ok ? $"{Name(p.Source)} {(raced && p.Cut ? "slower" : p.Issue.LogTag)}" : Invariant($"{Name(p.Source)} {p.MBps:0.00} MB/s")));
				Log?.Invoke(FormattableString.Invariant($"{file.RelativePath}: use {Name(best.Source)} ({best.MBps:0.00} MB/s{(rest.Length > 0 ? $"; {rest}" : "")}) from byte {have}, reason: {reason}"));
			}
			// Snapshot used after a failure to tell whether this attempt made progress.
			long bytesBefore = clock.Bytes;
			try {
				if (source is { } chosen) {
					progress.SetNotice(null);
					await FetchAsync(http, urlFor(chosen, file.Repo, file.RemotePathOn(chosen)), partial, have, file.Size, progress, clock, ct).ConfigureAwait(false);
					contributors.Add(chosen);
				}
				await VerifyAndCommitAsync(partial, dest, file, ct).ConfigureAwait(false);
				progress.SetNotice(null);
				break;
			} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
				throw;
			} catch (Exception e) {
				// A source that wrote some bytes before failing also counts as a contributor.
				if (source is { } s && clock.Bytes > bytesBefore)
					contributors.Add(s);
				// have > 0 makes Classify read a 416 as an expired resume point rather than a
				// source without range support.
				var (issue, retryable) = Classify(e, have > 0);
				string detail = e is LocalModelDownloadException ? issue.LogTag : $"{issue.LogTag}: {e.GetType().Name}: {e.Message}";
				Log?.Invoke($"{file.RelativePath}: {(source is { } cur ? Name(cur) : "verify")} failed at byte {LocalModels.FileSize(partial) ?? 0}: {detail}");
				// Issues such as a full disk or missing write permission end the download at once,
				// since switching source cannot help.
				if (!issue.WorthTryingAnotherSource)
					throw new LocalModelDownloadException(issue, e);
				bool bytesUntrusted = issue.Kind is LocalDownloadIssueKind.HashMismatch or LocalDownloadIssueKind.SizeMismatch;
				if (bytesUntrusted) {
					TryDelete(partial);
					progress.ResetCurrentFile();
					// A size mismatch is blamed only on the source that was streaming; a hash
					// mismatch can come from any source that wrote part of the file, so all
					// contributors are excluded.
					var blame = issue.Kind == LocalDownloadIssueKind.SizeMismatch && source is { } mismatchedSource ? new List<LocalModelSource> { mismatchedSource } : new List<LocalModelSource>(contributors);
					foreach (var b in blame) {
						excluded.Add(b);
						failures[b] = new LocalSourceFailure(b, issue, detail);
					}
					// The partial file is gone, so no source has bytes in it any more.
					contributors.Clear();
				} else if (source is { } failedSource) {
					failures[failedSource] = new LocalSourceFailure(failedSource, issue, detail);
					if (!retryable)
						excluded.Add(failedSource);
				}
				if (Sources.All(excluded.Contains))
					throw Combined(failures, e);
				// Progress restarts the count: a failure on attempt 9 that still wrote bytes
				// leaves attempt at 1 after the increment below.
				if (clock.Bytes > bytesBefore)
					attempt = 0;
				attempt++;
				if (attempt > MaxRetries && clock.SinceData >= GiveUpAfterNoData)
					throw Combined(failures, e);
				progress.SetNotice(issue.RetryNotice(attempt, MaxRetries));
				await Task.Delay(Backoff(attempt, issue.RetryAfter), ct).ConfigureAwait(false);
				reason = $"{(source is { } last ? Name(last) : "verify")} failed: {issue.LogTag}";
			}
		}
	}

	/// <summary>
	/// A Retry-After value is clamped to 0–30 s; otherwise the wait is RetryDelayUnit ×
	/// min(attempt, MaxRetries).
	/// </summary>
	private TimeSpan Backoff(int attempt, TimeSpan? retryAfter) => retryAfter is { } wait
		? TimeSpan.FromSeconds(Math.Clamp(wait.TotalSeconds, 0, 30))
		: TimeSpan.FromTicks(RetryDelayUnit.Ticks * Math.Min(attempt, MaxRetries));

	private static string Name(LocalModelSource s) => LocalModelSources.DisplayName(s);

	private static string Invariant(FormattableString s) => FormattableString.Invariant(s);

	/// <summary>
	/// Picks the non-None issue with the lowest Kind value; if every issue is None it falls back to
	/// Network, and with no issues at all to Unknown.
	/// </summary>
	private static LocalDownloadIssue Primary(IReadOnlyCollection<LocalDownloadIssue> issues)
		=> issues.Where(i => i.Kind != LocalDownloadIssueKind.None).MinBy(i => i.Kind) ?? (issues.Count > 0 ? LocalDownloadIssue.Network : LocalDownloadIssue.Unknown);

	/// <summary>
	/// Builds one entry per configured source in Sources order, marking sources that never failed
	/// as "not tried".
	/// </summary>
	private LocalModelDownloadException Combined(Dictionary<LocalModelSource, LocalSourceFailure> failures, Exception inner = null) {
		var primary = Primary(failures.Values.Select(f => f.Issue).ToList());
		var list = new List<LocalSourceFailure>();
		foreach (var s in Sources)
			list.Add(failures.TryGetValue(s, out var f) ? f : new LocalSourceFailure(s, LocalDownloadIssue.Unknown, "not tried"));
		return new LocalModelDownloadException(primary, inner, new EquatableArray<LocalSourceFailure>(list));
	}

	/// Probes all given sources at once under a shared deadline: ranges of the same file on different hosts are interchangeable,
	/// so as soon as one source delivers its probe range in full the others are cut off instead of each running out its own timer.
	private async Task<List<Probe>> ProbeAsync(HttpClient http, IReadOnlyList<LocalModelSource> sources, LocalModelFile file, long have, CancellationToken ct) {
		// Cancelling this linked source stops the remaining probes without cancelling the caller's
		// token.
		using var round = CancellationTokenSource.CreateLinkedTokenSource(ct);
		round.CancelAfter(ProbeTimeout);
		var tasks = sources.Select(s => ProbeOneAsync(http, s, file, have, round.Token)).ToList();
		var pending = tasks.ToList();
		while (pending.Count > 0) {
			var first = await Task.WhenAny(pending).ConfigureAwait(false);
			pending.Remove(first);
			// ProbeOneAsync turns every exception into a Probe, so reading Result here does not
			// throw.
			if (first.Result.Complete) {
				round.Cancel();
				break;
			}
		}
		var results = (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
		// Caller cancellation makes probes return cut results; this turns it back into an
		// exception.
		ct.ThrowIfCancellationRequested();
		return results;
	}

	private async Task<Probe> ProbeOneAsync(HttpClient http, LocalModelSource source, LocalModelFile file, long have, CancellationToken token) {
		int status = 0;
		TimeSpan? firstByte = null;
		// The probe never asks past the end of the file: with 1,000,000 bytes left, want is
		// 1,000,000.
		long got = 0, want = Math.Min(ProbeBytes, file.Size - have);
		var watch = Stopwatch.StartNew();
		Probe Result(LocalDownloadIssue issue, bool retryable, string detail, bool cut = false)
			=> new(source, status, firstByte, got, watch.Elapsed, issue == null && got == want, cut, issue, retryable, detail);
		try {
			using var request = new HttpRequestMessage(HttpMethod.Get, urlFor(source, file.Repo, file.RemotePathOn(source)));
			request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
			// Range ends are inclusive: have = 0 and want = 4,194,304 request bytes=0-4194303.
			request.Headers.Range = new RangeHeaderValue(have, have + want - 1);
			using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
			status = (int)response.StatusCode;
			// A 200 means the range was ignored, so the body must be the whole file and the probe
			// measures from byte 0.
			if (status == 200) {
				if (response.Content.Headers.ContentLength != file.Size)
					return Result(LocalDownloadIssue.SizeMismatch, false, $"HTTP 200, Content-Length {response.Content.Headers.ContentLength?.ToString() ?? "-"} (expected {file.Size})");
				want = Math.Min(ProbeBytes, file.Size);
			} else if (status != 206) {
				var (issue, retryable) = Classify(new HttpStatusException(status, RetryAfter(response)), have > 0);
				return Result(issue, retryable, $"HTTP {status}");
			} else {
				var cr = response.Content.Headers.ContentRange;
				// A 206 must report the full file length and start exactly at have, otherwise the
				// bytes would not fit the partial file.
				if (cr?.Length != file.Size || cr.From != have)
					return Result(LocalDownloadIssue.SizeMismatch, false, $"Content-Range '{cr}' (expected bytes {have}-…/{file.Size})");
			}
			await using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
			var buffer = new byte[1 << 16];
			while (got < want) {
				// Reads are capped so the probe stops at want bytes.
				int n = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, want - got)), token).ConfigureAwait(false);
				if (n == 0)
					break;
				firstByte ??= watch.Elapsed;
				got += n;
			}
			watch.Stop();
			// A body that ends with no data and no exception still counts as a retryable network
			// problem.
			return got > 0 ? Result(null, true, "") : Result(LocalDownloadIssue.Network, true, "empty body");
		} catch (OperationCanceledException) when (token.IsCancellationRequested) {
			watch.Stop();
			// Cut off by the deadline or a faster source: data that already arrived still counts for the speed estimate.
			return status is 200 or 206 && got > 0 ? Result(null, true, "", cut: true) : Result(LocalDownloadIssue.Network, true, status == 0 ? "no response" : "no data", cut: true);
		} catch (Exception e) {
			var (issue, retryable) = Classify(e, have > 0);
			return Result(issue, retryable, $"{e.GetType().Name}: {e.Message}");
		}
	}

	private sealed record Probe(LocalModelSource Source, int Status, TimeSpan? FirstByte, long Bytes, TimeSpan Elapsed, bool Complete, bool Cut, LocalDownloadIssue Issue, bool Retryable, string Detail) {
		public bool Ok => Issue == null;
		public bool Ranged => Status == 206;
		/// <summary>
		/// Speed counts total elapsed time, including waiting for the first byte: 4,000,000 bytes
		/// in 2 s gives 2.00 MB/s.
		/// </summary>
		public double MBps => Elapsed.TotalSeconds > 0 ? Bytes / 1e6 / Elapsed.TotalSeconds : 0;
	}

	private string ProbeLine(LocalModelFile file, long have, Probe p, bool raced) {
		var line = Invariant($"{file.RelativePath}: probe {Name(p.Source)} bytes {have}-: HTTP {(p.Status != 0 ? p.Status.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")}, first byte {(p.FirstByte is { } t ? Invariant($"{t.TotalMilliseconds:0} ms") : "-")}");
		var stats = Invariant($"{p.Bytes / 1e6:0.00} MB in {p.Elapsed.TotalSeconds:0.00} s = {p.MBps:0.00} MB/s");
		if (raced && p.Cut)
			return $"{line}, stopped: other source finished first ({stats})";
		return p.Ok ? $"{line}, {stats}{(p.Cut ? " (cut off at the probe time limit)" : "")}{(p.Ranged ? "" : " (range ignored, whole file only)")}" : $"{line}, failed: {p.Issue.LogTag} ({p.Detail})";
	}

	/// <summary>
	/// Shared by every attempt on one file; the stopwatch starts with the clock and restarts on
	/// each received chunk, so SinceData is the time since the last byte.
	/// </summary>
	private sealed class DataClock {
		public long Bytes { get; private set; }
		private readonly Stopwatch sinceData = Stopwatch.StartNew();
		public TimeSpan SinceData => sinceData.Elapsed;
		public void Got(int n) {
			Bytes += n;
			sinceData.Restart();
		}
	}

	private async Task FetchAsync(HttpClient http, Uri url, string partial, long have, long size, LocalDownloadProgress progress, DataClock clock, CancellationToken ct) {
		using var request = new HttpRequestMessage(HttpMethod.Get, url);
		request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
		// An open-ended range asks for everything from have to the end.
		if (have > 0)
			request.Headers.Range = new RangeHeaderValue(have, null);
		using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
		stall.CancelAfter(StallTimeout);
		HttpResponseMessage response;
		try {
			response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
		} catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
			throw new TimeoutException("no response");
		}
		using (response) {
			int status = (int)response.StatusCode;
			// Thrown without Retry-After so Classify reports ResumeRangeExpired, letting
			// DownloadFileAsync restart once from zero.
			if (status == 416 && have > 0)
				throw new HttpStatusException(416, null);
			if (status < 200 || status >= 300)
				throw new HttpStatusException(status, RetryAfter(response));
			// Only a 206 on a resumed request appends; a 200 truncates the partial and writes the
			// whole file again.
			bool append = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
			Log?.Invoke($"GET {url.Host}{url.AbsolutePath}: HTTP {status}{(have > 0 ? append ? $", resuming at {have}" : $", range ignored, restarting (had {have})" : "")}");
			if (!append)
				have = 0;
			progress.SetCurrentFile(have);
			await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
			await using var output = new FileStream(partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
			var buffer = new byte[1 << 20];
			long written = have;
			while (true) {
				// Re-arming the same linked source makes StallTimeout limit each read rather than
				// the whole transfer.
				stall.CancelAfter(StallTimeout);
				int n;
				try {
					n = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
				} catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
					throw new TimeoutException("stalled");
				}
				if (n == 0)
					break;
				// A server sending more than the expected size is caught before writing, and
				// SizeMismatch excludes only this source.
				if (written + n > size)
					throw new LocalModelDownloadException(LocalDownloadIssue.SizeMismatch);
				await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
				written += n;
				clock.Got(n);
				progress.SetCurrentFile(written);
			}
			// A short body ends as a retryable IOException, and the partial is kept so the next
			// attempt can resume from it.
			if (written != size)
				throw new IOException($"connection closed at {written}/{size}");
		}
	}

	private static async Task VerifyAndCommitAsync(string partial, string dest, LocalModelFile file, CancellationToken ct) {
		if (LocalModels.FileSize(partial) != file.Size)
			throw new LocalModelDownloadException(LocalDownloadIssue.SizeMismatch);
		if (file.Sha256.Length > 0) {
			await using var stream = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
			// Convert.ToHexString produces uppercase hex, hence the case-insensitive comparison.
			var hash = System.Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
			if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
				throw new LocalModelDownloadException(LocalDownloadIssue.HashMismatch);
		}
		// Overwrites any file left at dest, so the committed file appears only after it passed the
		// checks.
		File.Move(partial, dest, true);
	}

	/// <summary>
	/// A Retry-After date is turned into the time left from now, never negative; a date already
	/// past gives zero.
	/// </summary>
	private static TimeSpan? RetryAfter(HttpResponseMessage response) {
		var h = response.Headers.RetryAfter;
		if (h?.Delta is { } delta)
			return delta;
		if (h?.Date is { } date)
			return date - DateTimeOffset.UtcNow is { } left ? (left > TimeSpan.Zero ? left : TimeSpan.Zero) : null;
		return null;
	}

	/// <summary>
	/// Delete errors are swallowed, so the file may still exist afterwards; callers go on and later
	/// size checks catch the result.
	/// </summary>
	private static void TryDelete(string path) {
		try {
			if (File.Exists(path))
				File.Delete(path);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
		}
	}

	/// <summary>
	/// Returns null when the path has no root or the drive cannot be read, which disables the
	/// disk-space check.
	/// </summary>
	private static long? DefaultAvailableSpace(string root) {
		try {
			var drive = Path.GetPathRoot(Path.GetFullPath(root));
			return string.IsNullOrEmpty(drive) ? null : new DriveInfo(drive).AvailableFreeSpace;
		} catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) {
			return null;
		}
	}

	/// (problem, worth retrying the same source). Size/hash problems make DownloadFileAsync exclude the sources that wrote the
	/// bad bytes; auth and disk-space mean no source will do better.
	public static (LocalDownloadIssue, bool) Classify(Exception error, bool usedResume) {
		// Errors this class raised itself keep their issue and are never retried on the same
		// source.
		if (error is LocalModelDownloadException failure)
			return (failure.Issue, false);
		switch (error) {
			// Order matters: 501, 505 and 511 are caught before the general 5xx case, a 429 stays
			// retryable unless Retry-After exceeds 30 s, and 416 depends on whether a resume was
			// attempted.
			case HttpStatusException http: return http.Status switch {
				501 or 505 => (LocalDownloadIssue.RequestRejected(http.Status), false),
				511 => (LocalDownloadIssue.NeedsNetworkAuth, false),
				>= 500 and <= 599 => (LocalDownloadIssue.ServerUnavailable(http.Status), true),
				408 or 425 => (LocalDownloadIssue.Network, true),
				416 => usedResume ? (LocalDownloadIssue.ResumeRangeExpired, true) : (LocalDownloadIssue.RangeUnsupported, false),
				429 => (LocalDownloadIssue.RateLimited(http.RetryAfter), http.RetryAfter is not { TotalSeconds: > 30 }),
				>= 400 and <= 499 => (LocalDownloadIssue.RequestRejected(http.Status), false),
				_ => (LocalDownloadIssue.Unknown, true),
			};
			case UnauthorizedAccessException: return (LocalDownloadIssue.NoWritePermission, false);
			case IOException io when io.HResult is ErrorHandleDiskFull or ErrorDiskFull: return (LocalDownloadIssue.DiskFull(0, 0), false);
			// Listed after the disk-full case, so only other IOExceptions count as retryable
			// network failures.
			case HttpRequestException or TimeoutException or IOException: return (LocalDownloadIssue.Network, true);
		}
		return (LocalDownloadIssue.Unknown, true);
	}
}
