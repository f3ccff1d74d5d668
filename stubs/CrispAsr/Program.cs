// Stand-in: CrispASR's crispasr.exe running Qwen3-ASR (not a product part; no model runs here). Takes the arguments
// CrispAsrEngine passes, fails like the real one when a model file is missing, and reads the PCM16 WAV given by -f.
// It answers with one SRT cue per second of audio on stdout, whose text is computed from that second's loudness,
// "crispasr: progress = N%" lines and, when detection is on (--lid-backend off), the language by name:
// "crispasr[qwen3]: detected 'Chinese'".
using System.Globalization;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? "";

foreach (var model in new[] { Arg("-m"), Arg("-am"), Arg("-vm") })
{
    if (!File.Exists(model))
    {
        Console.Error.WriteLine($"crispasr: error: failed to open model '{model}'");
        return 1;
    }
}
var wav = File.ReadAllBytes(Arg("-f"));
// PCM16 mono 16 kHz after the 44-byte header.
var samples = Enumerable.Range(0, (wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(wav, 44 + i * 2) / 32768.0).ToArray();
int seconds = samples.Length / 16000;
if (args.Contains("--lid-backend")) Console.Error.WriteLine("crispasr[qwen3]: detected 'Chinese'");
static string Time(int s) => TimeSpan.FromSeconds(s).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
for (int s = 0; s < seconds; s++)
{
    var second = samples.AsSpan(s * 16000, 16000).ToArray();
    var db = 20 * Math.Log10(Math.Sqrt(second.Average(x => x * x)) + 1e-9);
    Console.Out.Write($"{s + 1}\n{Time(s)} --> {Time(s + 1)}\n第{s + 1}秒声音电平{Math.Round(db):0}分贝\n\n");
    Console.Out.Flush();
    Console.Error.WriteLine($"crispasr: progress = {(s + 1) * 100 / seconds}%");
}
return 0;
