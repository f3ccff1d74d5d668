using System.Runtime.InteropServices;

namespace Galvilia.Core.Batch;

/// <summary>
/// Moves a file into the Windows recycle bin, refusing any protected path first (checked at the
/// moment of action, never a list computed earlier). Any failure leaves the file in place.
/// </summary>
public static class RecycleBin
{
	/// <summary>
	/// FO_DELETE with FOF_ALLOWUNDO sends to the recycle bin rather than deleting outright.
	/// </summary>
	private const uint FoDelete = 0x0003;
	private const ushort FofSilent = 0x0004;
	private const ushort FofNoConfirmation = 0x0010;
	private const ushort FofAllowUndo = 0x0040;
	private const ushort FofNoErrorUi = 0x0400;
	/// <summary>
	/// Asks for a warning rather than a silent permanent delete when the file can't go to the bin.
	/// </summary>
	private const ushort FofWantNukeWarning = 0x4000;

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct ShFileOpStruct
	{
		public nint hwnd;
		public uint wFunc;
		/// <summary>
		/// The shell expects a double-null-terminated list of paths, hence the two extra nulls
		/// appended below.
		/// </summary>
		public string pFrom;
		public string? pTo;
		public ushort fFlags;
		public int fAnyOperationsAborted;
		public nint hNameMappings;
		public string? lpszProgressTitle;
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern int SHFileOperationW(ref ShFileOpStruct op);

	/// <summary>True when the file is gone afterwards (or already was). False for a protected path.</summary>
	public static bool Recycle(string path, params string[] protectedPaths)
	{
		// Both sides are made full paths, so relative or differently written forms of a protected
		// file still match; the compare ignores case.
		var full = Path.GetFullPath(path);
		if (protectedPaths.Any(p => string.Equals(Path.GetFullPath(p), full, StringComparison.OrdinalIgnoreCase)))
			return false;
		if (!File.Exists(full)) return true;
		var op = new ShFileOpStruct
		{
			wFunc = FoDelete,
			pFrom = full + "\0\0",
			fFlags = FofSilent | FofNoConfirmation | FofAllowUndo | FofNoErrorUi | FofWantNukeWarning
		};
		try
		{
			// Success needs a zero return, no aborted operation, and the file actually gone.
			return SHFileOperationW(ref op) == 0 && op.fAnyOperationsAborted == 0 && !File.Exists(full);
		}
		catch (Exception)
		{
			return false;
		}
	}
}
