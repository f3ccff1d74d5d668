using CoreLingua = Lingua;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

/// <summary>
/// Stops a run from taking new work while the user pauses it from the queue screen's 点击暂停进程
/// Only callers that wait at this gate hold back; work already running keeps running.
/// </summary>
public sealed class RunPauseGate
{
	/// <summary>
	/// The poll interval, so a resume is noticed within about 200 ms.
	/// </summary>
	public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(200);

	/// <summary>
	/// Volatile so a Pause or Resume from the UI thread is seen by the waiting loop without a lock.
	/// </summary>
	private volatile bool paused;

	public bool IsPaused => paused;

	/// <summary>Safe to call repeatedly.</summary>
	public void Pause() => paused = true;

	public void Resume() => paused = false;

	/// <summary>
	/// While paused, poll until resumed or cancelled; true when the request should retire. Waits through
	/// <paramref name="sleep"/> so a test drives the gate with a fake clock; the default waits on the
	/// request's own token. Awaits capture context.
	/// </summary>
	public async Task<bool> WaitWhilePausedAsync(CancellationToken ct, Func<Task>? sleep = null)
	{
		// A pause that starts after this check is not seen; only work taken after the next call
		// waits.
		while (paused && !ct.IsCancellationRequested)
			if (sleep is { } wait)
				await wait().ConfigureAwait(true);
			else
				try { await Task.Delay(DefaultInterval, ct).ConfigureAwait(true); }
				catch (OperationCanceledException) { }
		// Cancellation during the pause returns true; a plain resume returns false.
		return ct.IsCancellationRequested;
	}
}
