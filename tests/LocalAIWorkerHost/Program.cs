// Test helper: stands in for Galvilia.exe's `--localai-worker JOB` mode (App.OnStartup -> RunLocalAIWorker), which
// can't run here because the App is WPF. Same calls: UTF-8 writers without BOM and with AutoFlush on stdout/stderr,
// LocalTranscribeWorker.Run on a pool thread, its result as the exit code, 3 when it faults.
using System.Text;
using Galvilia.Core.LocalAI;

if (args.Length != 2 || args[0] != LocalTranscribeWorker.Argument) return 64;
var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
var run = Task.Run(() => LocalTranscribeWorker.Run(args[1], stdout, stderr));
try { await run; } catch (Exception) { }
return run.IsCompletedSuccessfully ? run.Result : 3;
