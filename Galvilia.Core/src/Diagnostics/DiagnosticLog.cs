using System.Text;

namespace Galvilia.Core.Diagnostics;

/// <summary>
/// Appends timestamped lines to one file per day, <c>Galvilia-yyyy-MM-dd.log</c> in the given folder,
/// and deletes day files older than <see cref="KeepDays"/>. Each line reaches the OS as it is written,
/// so a killed process loses nothing; <see cref="Flush"/> also forces it onto the disk.
/// </summary>
public sealed class DiagnosticLog
{
    public const int KeepDays = 14;

    private readonly string dir;
    private readonly object gate = new();
    private StreamWriter writer;
    private DateTime day;

    /// <summary>Throws when the folder cannot be created or the file cannot be opened.</summary>
    public DiagnosticLog(string dir)
    {
        this.dir = dir;
        Directory.CreateDirectory(dir);
        writer = Open(DateTime.Now);
        foreach (var file in Directory.GetFiles(dir, "Galvilia-*.log"))
        {
            try { if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-KeepDays)) File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private StreamWriter Open(DateTime now)
    {
        day = now.Date;
        var stream = new FileStream(Path.Combine(dir, $"Galvilia-{now:yyyy-MM-dd}.log"),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Write(DiagLevel level, string area, string message)
    {
        var now = DateTime.Now;
        lock (gate)
        {
            // The first line after midnight starts the next day's file.
            if (now.Date != day) { writer.Dispose(); writer = Open(now); }
            writer.WriteLine($"{now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{area}] {message}");
        }
    }

    /// <summary>Forces the written lines onto the disk, waiting at most <paramref name="timeout"/>;
    /// false when that did not finish in time.</summary>
    public bool Flush(TimeSpan timeout) => Task.Run(() =>
    {
        lock (gate) ((FileStream)writer.BaseStream).Flush(flushToDisk: true);
    }).Wait(timeout);
}
