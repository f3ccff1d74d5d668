using System.Text;

namespace Galvilia.Core.Queue;

/// <summary>
/// A job's live engine output - its command line and every stderr line, as the queue runner taps them -
/// for the progress panel's log box. <see cref="Version"/> rises with each line, so a reader polling
/// once a second copies <see cref="Text"/> only when it changed. Only the last <see cref="MaxLines"/> stay.
/// </summary>
public sealed class QueueJobOutput
{
    public const int MaxLines = 500;

    private readonly object gate = new();
    private readonly Queue<string> lines = new();
    private string? text;
    private int version;

    /// <summary>0 until the first line arrives.</summary>
    public int Version { get { lock (gate) return version; } }

    public string Text
    {
        get
        {
            lock (gate) return text ??= lines.Aggregate(new StringBuilder(), (sb, l) => sb.AppendLine(l)).ToString();
        }
    }

    /// <summary>Called on the output-draining thread.</summary>
    internal void Append(string line)
    {
        lock (gate)
        {
            lines.Enqueue(line);
            if (lines.Count > MaxLines) lines.Dequeue();
            text = null;
            version++;
        }
    }

    /// <summary>A retry starts from an empty log.</summary>
    internal void Clear()
    {
        lock (gate)
        {
            lines.Clear();
            text = null;
            version++;
        }
    }
}
