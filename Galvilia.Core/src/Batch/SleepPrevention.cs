using System.Runtime.InteropServices;

namespace Galvilia.Core.Batch;

/// <summary>
/// Keeps Windows awake while a batch runs (off when a run ends), so a quiet stretch — no input, a
/// long decode or translate — can't let the machine suspend under it.
///
/// EsSystemRequired alone holds the machine awake without forcing the display on; cleared by
/// resetting to ES_CONTINUOUS. A failure only skips the prevention. Using kernel32's
/// SetThreadExecutionState directly keeps the core free of a Windows Forms dependency.
/// </summary>
public static class SleepPrevention
{
	/// <summary>Clears any request and resets to ES_CONTINUOUS (allow sleep).</summary>
	private const uint EsContinuous = 0x80000000U;

	/// <summary>Requests that the system not enter sleep ("system required").</summary>
	private const uint EsSystemRequired = 0x00000001U;

	/// <summary>
	/// Execution state is per thread; the clearing call is expected to come from the thread that
	/// made the request.
	/// </summary>
	[DllImport("kernel32.dll")]
	private static extern uint SetThreadExecutionState(uint esFlags);

	/// <summary>Keeps the system awake from now until <see cref="End"/>. Returns whether a request was
	/// scheduled — the batch treats a failure as best-effort and runs on.</summary>
	public static bool Begin()
	{
		try
		{
			// The API returns the previous state, and zero means the call failed.
			return SetThreadExecutionState(EsContinuous | EsSystemRequired) != 0U;
		}
		catch (Exception)
		{
			// Also covers a missing kernel32 entry point off Windows, so the batch runs without
			// the request.
			return false;
		}
	}

	/// <summary>Resets to "allow sleep"; a failure while clearing is ignored (the same best-effort stance).</summary>
	public static void End()
	{
		try
		{
			SetThreadExecutionState(EsContinuous);
		}
		catch (Exception)
		{
		}
	}
}
