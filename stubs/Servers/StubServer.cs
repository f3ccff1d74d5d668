// Stand-in: the shared loopback HTTP host of the outside services' stand-ins (not a product part). Each stand-in
// derives from it and answers requests in Handle; tests start it in-process on 127.0.0.1 at a free port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Galvilia.Stubs.Servers;

public abstract class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    /// <summary>Base address with a trailing slash, e.g. http://127.0.0.1:45123/.</summary>
    public string BaseUrl { get; }
    public int Port { get; }

    /// <summary>Status code the next requests answer with instead of their normal reply (429, 500, …); 0 = normal.</summary>
    public int FailWith { get; set; }
    /// <summary>How many requests FailWith applies to (then it resets); int.MaxValue = all.</summary>
    public int FailCount { get; set; } = int.MaxValue;
    public int Requests => _requests;
    private int _requests;

    protected StubServer()
    {
        // A free port is found first; another test may take it before the listener does, so a clash tries again.
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{Port}/";
            _listener.Prefixes.Add(BaseUrl);
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 5) { _listener.Prefixes.Clear(); }
        }
        _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        Interlocked.Increment(ref _requests);
        try
        {
            if (FailWith != 0 && FailCount > 0)
            {
                var code = FailWith;
                if (FailCount != int.MaxValue && --FailCount == 0) FailWith = 0;
                await WriteAsync(ctx.Response, code, "{\"error\":\"stub failure\"}");
                return;
            }
            await HandleAsync(ctx.Request, ctx.Response);
        }
        catch (Exception e)
        {
            try { await WriteAsync(ctx.Response, 500, JsonSerializer.Serialize(new { error = e.Message })); } catch { }
        }
    }

    protected abstract Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response);

    protected static async Task<string> ReadBodyAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    protected static async Task WriteAsync(HttpListenerResponse response, int status, string body,
        string contentType = "application/json")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    protected static Task WriteJsonAsync(HttpListenerResponse response, object value, int status = 200) =>
        WriteAsync(response, status, JsonSerializer.Serialize(value));

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (Exception e) when (e is ObjectDisposedException or HttpListenerException) { }
        GC.SuppressFinalize(this);
    }
}
