using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Galvilia.Core.Diagnostics;
using Galvilia.Core.Localization;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// Hosts llama.cpp's llama-server as a child process serving the Hy-MT2 GGUF on 127.0.0.1 and
/// sends it completion requests. The server starts on the first request and keeps running until
/// <see cref="Stop"/> (model deletion through LocalModelStore.ReleaseEngine, app exit); a server
/// that died is started again by the next request. Failures come out as <see cref="LocalAIException"/>.
/// </summary>
public sealed class LlamaServerHost
{
    /// <summary>The one server the app runs.</summary>
    public static LlamaServerHost Shared { get; } = new();

    /// <summary>llama-server in a release; tests point this at the stand-in.</summary>
    public static string ExePath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "llama", OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");

    // As many slots as HyMT2Translator sends groups at once, so its extra groups queue at its own
    // semaphore, not inside the server; each slot gets room for a 1024-token reply and its prompt.
    private const int Slots = 4;
    private const int ContextPerSlot = 2048;
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromMinutes(2);

    private readonly SemaphoreSlim startGate = new(1, 1);
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly Queue<string> stderrTail = new();
    private Process? server;
    private Uri? address;
    private long reportedLines;
    private TimeSpan reportedTime;

    /// <summary>The model's reply to <paramref name="prompt"/>, cut at the template's stop markers.</summary>
    public async Task<string> CompleteAsync(string prompt, int maxTokens, CancellationToken ct)
    {
        var root = await EnsureStartedAsync(ct).ConfigureAwait(false);
        var body = JsonSerializer.Serialize(new
        {
            prompt,
            n_predict = maxTokens,
            // Hy-MT2's recommended sampling.
            temperature = 0.7,
            top_k = 20,
            top_p = 0.6,
            repeat_penalty = 1.05,
            stop = HyMT2Prompt.StopStrings,
            cache_prompt = true,
        });
        string text;
        int status;
        try
        {
            using var response = await http.PostAsync(new Uri(root, "completion"),
                new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new LocalAIException(Loc.L("离线翻译引擎没有响应，请再试一次。"), "completion: " + e.Message + Tail());
        }
        if (status != 200)
            throw new LocalAIException(Loc.L("离线翻译引擎出错，请再试一次。"), $"completion: HTTP {status} {Shorten(text)}");
        try
        {
            using var doc = JsonDocument.Parse(text);
            return HyMT2Prompt.StripStops(doc.RootElement.GetProperty("content").GetString() ?? "");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new LocalAIException(Loc.L("离线翻译引擎出错，请再试一次。"), "completion: unreadable reply " + Shorten(text));
        }
    }

    /// <summary>Throughput bookkeeping: one log line per finished batch, with the running rate.</summary>
    public void ReportBatch(int lines, TimeSpan elapsed)
    {
        double rate;
        lock (stderrTail)
        {
            reportedLines += lines;
            reportedTime += elapsed;
            rate = reportedTime.TotalSeconds > 0 ? reportedLines / reportedTime.TotalSeconds : 0;
        }
        Diag.Info("hymt2", $"{lines} lines in {elapsed.TotalSeconds:0.0}s; {rate:0.0} lines/s over {reportedLines} lines");
    }

    /// <summary>Ends the server (and frees the model file); the next request starts a new one.</summary>
    public void Stop()
    {
        var running = Interlocked.Exchange(ref server, null);
        address = null;
        if (running is null) return;
        try { running.Kill(entireProcessTree: true); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        running.Dispose();
    }

    private async Task<Uri> EnsureStartedAsync(CancellationToken ct)
    {
        await startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (server is { HasExited: false } && address is { } running) return running;
            // A server that died (or never came up) is replaced.
            Stop();
            if (!LocalModels.IsDownloaded(LocalModelId.HyMT2))
                throw new LocalAIException(Loc.L("Hy-MT2 离线翻译模型还没下载。请到「设置 ▸ 离线模型」下载后再试。"),
                    "model missing: " + LocalModels.HyMT2ModelPath);
            if (!File.Exists(ExePath))
                throw new LocalAIException(Loc.L("离线翻译引擎缺失，请重新安装 Galvilia。"), "missing " + ExePath);
            var gpu = !LocalAIBackend.ForceCpu;
            try
            {
                return await StartAsync(gpu, ct).ConfigureAwait(false);
            }
            catch (LocalAIException e) when (gpu && LocalAIBackend.GpuMode == LocalAIGpuMode.Auto)
            {
                // In Auto a GPU that fails to load the model gets a CPU rerun; GPU-only must fail.
                Diag.Warn("hymt2", "GPU start failed, retrying on CPU: " + e.Detail);
                return await StartAsync(false, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            startGate.Release();
        }
    }

    private async Task<Uri> StartAsync(bool gpu, CancellationToken ct)
    {
        int port = FreePort();
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        string[] args =
        [
            "-m", AsciiPath.Resolve(LocalModels.HyMT2ModelPath, "hymt2"),
            "--host", "127.0.0.1", "--port", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-c", (Slots * ContextPerSlot).ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-np", Slots.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-ngl", gpu ? "99" : "0",
        ];
        foreach (var a in args) psi.ArgumentList.Add(a);
        lock (stderrTail) stderrTail.Clear();
        var process = new Process { StartInfo = psi };
        // Both pipes are drained so a chatty server never blocks on a full one; only the tail is kept.
        DataReceivedEventHandler keep = (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderrTail)
            {
                stderrTail.Enqueue(e.Data);
                if (stderrTail.Count > 8) stderrTail.Dequeue();
            }
        };
        process.OutputDataReceived += keep;
        process.ErrorDataReceived += keep;
        try
        {
            process.Start();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            throw new LocalAIException(Loc.L("离线翻译引擎没能启动。"), "start failed: " + e.Message);
        }
        ChildProcessJob.TryAssign(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        server = process;
        var root = new Uri($"http://127.0.0.1:{port}/");
        Diag.Info("hymt2", $"llama-server pid {process.Id} on port {port}, gpu={gpu}");

        // /health answers 503 while the model loads and 200 once it is ready.
        var clock = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                if (process.HasExited)
                {
                    var code = process.ExitCode;
                    Stop();
                    throw new LocalAIException(Loc.L("离线翻译引擎没能加载模型。"), $"llama-server exit {code}" + Tail());
                }
                if (clock.Elapsed > LoadTimeout)
                {
                    Stop();
                    throw new LocalAIException(Loc.L("离线翻译引擎没能加载模型。"), "llama-server not ready in time" + Tail());
                }
                try
                {
                    using var health = await http.GetAsync(new Uri(root, "health"), ct).ConfigureAwait(false);
                    if (health.StatusCode == HttpStatusCode.OK)
                    {
                        Diag.Info("hymt2", $"llama-server ready in {clock.Elapsed.TotalSeconds:0.0}s");
                        address = root;
                        return root;
                    }
                }
                catch (HttpRequestException)
                {
                    // Not listening yet.
                }
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A half-loaded server is not kept: the next request starts afresh.
            Stop();
            throw;
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private string Tail()
    {
        lock (stderrTail) return stderrTail.Count == 0 ? "" : "\n" + string.Join("\n", stderrTail);
    }

    private static string Shorten(string text) => text.Length > 300 ? text[..300] : text;
}
