using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Galvilia.Core.Integration;

/// <summary>
/// One Galvilia per user: the first copy owns a named pipe and listens on it; a later copy forwards its
/// launch (one <see cref="ExternalRequest"/> line) to it and exits. The conversation: the primary writes its
/// process id, the forwarder hands that on (so the primary may take the foreground) and writes its line,
/// the primary answers <c>ok</c> once it has taken the line.
/// </summary>
public sealed class SingleInstanceChannel : IDisposable
{
    /// <summary>What became of a forward; <see cref="Error"/> says why it was not delivered.</summary>
    public sealed record ForwardResult(bool Delivered, int ServerProcessId, string? Error);

    private const string Ack = "ok";
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly string name;
    private readonly CancellationTokenSource stop = new();
    private NamedPipeServerStream? waiting;

    private SingleInstanceChannel(string name, NamedPipeServerStream first)
    {
        this.name = name;
        waiting = first;
    }

    /// <summary>Galvilia's pipe for the signed-in user (the user is hashed into the name; the pipe also
    /// admits only that user).</summary>
    public static string DefaultBaseName()
    {
        var user = Encoding.UTF8.GetBytes($"{Environment.UserDomainName}\\{Environment.UserName}".ToLowerInvariant());
        return "Galvilia.SingleInstance." + System.Convert.ToHexString(SHA256.HashData(user))[..16];
    }

    /// <summary>The channel when this process is the first to claim <paramref name="name"/>; null when another copy holds it.</summary>
    public static SingleInstanceChannel? TryBecomePrimary(string name)
    {
        try { return new SingleInstanceChannel(name, Server(name, PipeOptions.FirstPipeInstance)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static NamedPipeServerStream Server(string name, PipeOptions extra = PipeOptions.None)
        => new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | extra);

    /// <summary>Takes forwarded lines on a background loop until disposed; <paramref name="onLine"/> runs on that
    /// loop, one line at a time. <paramref name="log"/> hears what went wrong with a caller.</summary>
    public void StartListening(Action<string> onLine, Action<string> log) => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested && waiting is { } server)
        {
            try
            {
                await server.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                // The next instance is up before this caller is served, so the name is never free to claim.
                waiting = Server(name);
                await using (server)
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    using var reader = new StreamReader(server, Utf8, false, 1024, leaveOpen: true);
                    await using var writer = new StreamWriter(server, Utf8, 1024, leaveOpen: true) { AutoFlush = true };
                    await writer.WriteLineAsync(Environment.ProcessId.ToString().AsMemory(), timeout.Token).ConfigureAwait(false);
                    var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                    if (line is null) { log("single instance: caller left without a line"); continue; }
                    onLine(line);
                    await writer.WriteLineAsync(Ack.AsMemory(), timeout.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                log("single instance: " + e.Message);
                if (waiting == server) waiting = Server(name); // the waiting instance itself broke
            }
        }
    });

    /// <summary>Hands <paramref name="line"/> to the primary. <paramref name="onServerPid"/> gets the primary's process
    /// id before the line is sent.</summary>
    public static ForwardResult TryForward(string name, string line, TimeSpan timeout, Action<int> onServerPid)
    {
        var pid = 0;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.ConnectAsync(cts.Token).GetAwaiter().GetResult();
            using var reader = new StreamReader(client, Utf8, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(client, Utf8, 1024, leaveOpen: true) { AutoFlush = true };
            if (!int.TryParse(reader.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult(), out pid))
                return new ForwardResult(false, 0, "no process id from the running copy");
            onServerPid(pid);
            writer.WriteLineAsync(line.AsMemory(), cts.Token).GetAwaiter().GetResult();
            var answer = reader.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult();
            return answer == Ack ? new ForwardResult(true, pid, null) : new ForwardResult(false, pid, "no answer from the running copy");
        }
        catch (OperationCanceledException) { return new ForwardResult(false, pid, $"timed out after {timeout.TotalSeconds:0} s"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TimeoutException)
        {
            return new ForwardResult(false, pid, e.Message);
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        waiting?.Dispose();
        waiting = null;
    }
}
