using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lingua;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// Runs Qwen3 speech recognition with forced alignment by shelling out to the
/// crispasr binary.
/// </summary>
public static class CrispAsrEngine
{
    /// <summary>
    /// Used both as the backend name and as the stem of the WAV and output files, so the -f
    /// argument matches the WAV that Run writes into the working directory.
    /// </summary>
    private const string BaseName = "qwen3";

    /// <summary>
    /// Writes the prepared 16 kHz mono samples to a WAV next to the media and runs
    /// crispasr on it. Segments from stdout and progress from stderr go to the worker
    /// as they arrive. Returns the language crispasr detected most often, or the
    /// requested one when it reported none.
    /// </summary>
    public static string Run(
        TranscribeJob job, float[] samples, Action<WorkerMessage> send, TextWriter diag)
    {
        string exe = ExePath(job.CrispAsrDir ?? throw new InvalidDataException("crispasr dir"), job.ForceCpu);
        if (!File.Exists(exe))
        {
            throw new FileNotFoundException("crispasr.exe missing", exe);
        }
        string dir = Path.GetDirectoryName(Path.GetFullPath(job.AudioPath))!;
        // The WAV is written into the working directory under a fixed name, so a second job on
        // media in the same folder overwrites it.
        WriteWav(Path.Combine(dir, BaseName + ".wav"), samples);

        // crispasr cannot open model files whose paths hold non-ASCII characters, so
        // each one is handed over through an ASCII-only path.
        string model = AsciiPath.Resolve(job.ModelPath, "qwen3-asr");
        string aligner = AsciiPath.Resolve(job.AlignerPath ?? throw new InvalidDataException("aligner"), "qwen3-asr");
        string vad = AsciiPath.Resolve(job.VadPath ?? throw new InvalidDataException("vad"), "vad");
        IReadOnlyList<string> argv = Arguments(model, aligner, vad, job.Language, job.Threads);

        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Argument by argument: quoting a string array is the runtime's problem.
        foreach (string a in argv)
        {
            psi.ArgumentList.Add(a);
        }
        diag.WriteLine($"crispasr: {(job.ForceCpu ? "cpu" : "vulkan")} {string.Join(' ', argv)}");

        var wall = Stopwatch.StartNew();
        var reader = new StdoutReader();
        var languages = new Dictionary<string, int>();
        var tail = new Queue<string>();
        int stdoutLines = 0, segments = 0;

        // Runs on the stdout event thread and, through Flush, at end of stream, so the counter is
        // updated with Interlocked.
        void Emit((double Start, double End, string Text)? segment)
        {
            if (segment is not (double start, double end, string text))
            {
                return;
            }
            Interlocked.Increment(ref segments);
            send(new WorkerMessage { Type = "segment", Start = start, End = end, Text = text });
        }

        using var process = new Process { StartInfo = psi };
        // Read both streams asynchronously, so neither pipe fills up and blocks
        // crispasr on its own writes.
        process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of stdout, so the last SRT block that had no trailing
            // blank line is flushed here.
            if (e.Data == null)
            {
                Emit(reader.Flush());
                return;
            }
            Interlocked.Increment(ref stdoutLines);
            Emit(reader.Feed(e.Data));
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null)
            {
                return;
            }
            // Progress lines go only to the worker and are kept out of the diagnostic log and the
            // error tail; detected lines are counted and then also logged.
            switch (ParseStderr(e.Data))
            {
                case StderrLine.Progress p:
                    send(new WorkerMessage { Type = "progress", Value = p.Fraction });
                    return;
                case StderrLine.Detected d:
                    // Stderr events arrive on a different thread from the final read after exit,
                    // so every access takes the lock.
                    lock (languages)
                    {
                        languages[d.Language] = languages.GetValueOrDefault(d.Language) + 1;
                    }
                    break;
            }
            diag.WriteLine("crispasr: " + e.Data);
            lock (tail)
            {
                tail.Enqueue(e.Data);
                // Only the last six stderr lines are kept, which is enough context for the
                // exception message on a non-zero exit.
                if (tail.Count > 6)
                {
                    tail.Dequeue();
                }
            }
        };

        process.Start();
        // Sent before reading starts, so the worker hears that the runtime loaded before any
        // segment or progress message.
        send(new WorkerMessage { Type = "loaded", Runtime = job.ForceCpu ? "cpu" : "vulkan" });
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // WaitForExit with no timeout also waits for both redirected streams to reach end of file,
        // so every segment has been emitted before the exit code is checked.
        process.WaitForExit();
        diag.WriteLine($"crispasr exit {process.ExitCode} in {wall.Elapsed.TotalSeconds:0.0}s, stdout {stdoutLines} lines");
        if (process.ExitCode != 0)
        {
            string tailText;
            lock (tail)
            {
                tailText = string.Join(" | ", tail);
            }
            throw new InvalidOperationException($"crispasr exit code {process.ExitCode}: {tailText}");
        }

        string? language;
        lock (languages)
        {
            // Majority across the detections stderr reported.
            language = languages.Count > 0 ? languages.MaxBy(kv => kv.Value).Key : null;
        }
        // Requested language wins when stderr never said otherwise.
        language ??= job.Language == "auto" ? null : job.Language;

        // A final progress of 1 is sent even when stderr never reported 100%.
        send(new WorkerMessage { Type = "progress", Value = 1 });
        diag.WriteLine($"qwen3: {segments} segments in {wall.Elapsed.TotalSeconds:0.0}s, language={language}");
        return language;
    }

    /// <summary>The languages offered for crispasr's --language.</summary>
    public static readonly string[] SupportedLanguages =
        ["auto", "zh", "yue", "en", "ja", "ko", "fr", "de", "es", "it", "pt", "ru"];

    /// <summary>
    /// Each runtime has its own folder: cpu when forced, otherwise vulkan.
    /// </summary>
    public static string ExePath(string crispAsrDir, bool forceCpu) =>
        Path.Combine(crispAsrDir, forceCpu ? "cpu" : "vulkan", "crispasr.exe");

    /// <summary>
    /// --vad limits decoding to speech regions, -sp keeps the timestamps, -osrt with
    /// --flush-after 1 writes each finished segment as it goes. Without a requested
    /// language, --lid-backend off leaves detection to qwen3 itself; otherwise -l
    /// passes the language on.
    /// </summary>
    public static IReadOnlyList<string> Arguments(
        string model, string aligner, string vad, string language, int threads)
    {
        var argv = new List<string>
        {
            "--backend", BaseName, "-m", model, "-am", aligner, "-f", BaseName + ".wav",
            "--vad", "-vm", vad, "-sp", "-osrt", "--flush-after", "1", "-of", BaseName, "-pp",
            "-t", threads.ToString(CultureInfo.InvariantCulture),
        };
        // An empty language is treated the same as auto.
        if (string.IsNullOrEmpty(language) || language == "auto")
        {
            argv.AddRange(["--lid-backend", "off"]);
        }
        else
        {
            argv.AddRange(["-l", language]);
        }
        return argv;
    }

    /// <summary>The stderr lines the app acts on: the progress percentage and qwen3's
    /// detected language, mapped to an ISO code. Anything else is Other.</summary>
    public abstract record StderrLine
    {
        public sealed record Progress(double Fraction) : StderrLine;

        public sealed record Detected(string Language) : StderrLine;

        public sealed record Other : StderrLine;
    }

    private static readonly System.Text.RegularExpressions.Regex ProgressLine =
        new(@"^crispasr: progress =\s*(\d+)%");

    private static readonly System.Text.RegularExpressions.Regex DetectedLine =
        new(@"^crispasr\[qwen3\]: detected '([^']+)'");

    /// <summary>
    /// Progress is tried first; a detected line with an unmapped language name falls through to
    /// Other, so it is logged but not counted.
    /// </summary>
    public static StderrLine ParseStderr(string line)
    {
        System.Text.RegularExpressions.Match progress = ProgressLine.Match(line);
        if (progress is { Success: true })
        {
            int percent = int.Parse(progress.Groups[1].Value, CultureInfo.InvariantCulture);
            // Clamped to the range 0 to 1, so a value above 100% reads as 1; for example, 45%
            // gives 0.45.
            return new StderrLine.Progress(Math.Clamp(percent / 100.0, 0, 1));
        }
        System.Text.RegularExpressions.Match detected = DetectedLine.Match(line);
        if (detected is { Success: true })
        {
            string? code = LanguageCode(detected.Groups[1].Value);
            if (code != null)
            {
                return new StderrLine.Detected(code);
            }
        }
        return new StderrLine.Other();
    }

    /// <summary>Maps the language name qwen3 reports to an ISO code; null when it is not known.</summary>
    public static string? LanguageCode(string reported)
    {
        string name = reported.Trim().ToLowerInvariant();
        // Any two- or three-letter lowercase word passes through unchecked; the full names in the
        // table below are matched only after lowercasing.
        if (name.Length is 2 or 3 && name.All(char.IsAsciiLetterLower))
        {
            return name;        // some builds already print the code
        }
        return name switch
        {
            "chinese" => "zh", "english" => "en", "japanese" => "ja", "korean" => "ko",
            "french" => "fr", "german" => "de", "spanish" => "es", "italian" => "it",
            "portuguese" => "pt", "russian" => "ru",
            "cantonese" => "yue", "arabic" => "ar", "indonesian" => "id", "thai" => "th",
            "vietnamese" => "vi", "turkish" => "tr", "hindi" => "hi", "malay" => "ms",
            "swedish" => "sv", "danish" => "da", "finnish" => "fi", "czech" => "cs",
            "persian" => "fa", "greek" => "el", "hungarian" => "hu", "romanian" => "ro",
            _ => null,
        };
    }

    /// <summary>
    /// Turns crispasr's stdout into segments: either a single
    /// `[hh:mm:ss.mmm --> hh:mm:ss.mmm] text` line, or an SRT cue line
    /// `HH:MM:SS,mmm --> HH:MM:SS,mmm` followed by text lines up to a blank line.
    /// </summary>
    public sealed class StdoutReader
    {
        private static readonly System.Text.RegularExpressions.Regex BracketLine = new(
            @"^\[(\d+):(\d+):(\d+)\.(\d+) --> (\d+):(\d+):(\d+)\.(\d+)\]\s*(.*)$");
        private static readonly System.Text.RegularExpressions.Regex SrtTimeLine = new(
            @"^(\d+):(\d+):(\d+),(\d+) --> (\d+):(\d+):(\d+),(\d+)\s*$");

        private readonly List<string> lines = new();
        private (double Start, double End)? pending;

        public (double Start, double End, string Text)? Feed(string line)
        {
            string t = line.Trim();
            // While an SRT cue is open, every non-blank line is taken as text, even one that looks
            // like a timestamp; only a blank line closes the cue.
            if (pending != null)
            {
                if (t.Length == 0)
                {
                    return Flush();
                }
                lines.Add(t);
                return null;
            }
            System.Text.RegularExpressions.Match atOnce = BracketLine.Match(t);
            if (atOnce.Success)
            {
                return Make(Seconds(atOnce, 1), Seconds(atOnce, 5), atOnce.Groups[9].Value.Trim());
            }
            System.Text.RegularExpressions.Match start = SrtTimeLine.Match(t);
            // A cue number line, or any other unmatched line, outside a block is ignored.
            if (start.Success)
            {
                pending = (Seconds(start, 1), Seconds(start, 5));
                lines.Clear();
            }
            return null;
        }

        /// <summary>The last block may end without a blank line, so the end of the stream flushes it.</summary>
        public (double Start, double End, string Text)? Flush()
        {
            if (pending is not (double start, double end))
            {
                return null;
            }
            pending = null;
            string text = string.Join(' ', lines);
            lines.Clear();
            return Make(start, end, text);
        }

        private static (double, double, string)? Make(double start, double end, string text) =>
            text.Length == 0 ? null : (start, Math.Max(start, end), text);

        private static double Seconds(System.Text.RegularExpressions.Match m, int first)
        {
            int G(int i) => int.Parse(m.Groups[first + i].Value, CultureInfo.InvariantCulture);
            // The fraction digits are read as milliseconds no matter how many there are; for
            // example, 01:02:03,500 gives 3723.5 seconds.
            return (G(0) * 3600) + (G(1) * 60) + G(2) + (G(3) / 1000.0);
        }
    }

    /// <summary>
    /// 16 kHz mono float to PCM16 WAV.
    /// </summary>
    public static void WriteWav(string path, float[] samples)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(file);
        // Two bytes per sample. The RIFF size of 36 plus the data bytes covers the header after
        // the first eight bytes.
        int dataBytes = samples.Length * 2;
        writer.Write("RIFF"u8);
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);      // PCM
        writer.Write((short)1);      // mono
        writer.Write(16000);
        // The byte rate is the sample rate times 2 bytes for one 16-bit channel; block align is 2.
        writer.Write(16000 * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        foreach (float s in samples)
        {
            // Scaled by 32767 and clamped, so input outside the range -1 to 1 saturates instead of
            // wrapping.
            writer.Write((short)Math.Clamp(MathF.Round(s * 32767f), short.MinValue, short.MaxValue));
        }
    }
}
