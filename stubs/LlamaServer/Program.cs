// Stand-in: llama.cpp's llama-server serving the Hy-MT2 GGUF (not a product part; no model runs here).
// Takes the arguments LlamaServerHost passes (-m MODEL --host H --port P ...), fails like the real one when the model
// file is missing, answers /health with 503 while "loading" and 200 after, and answers POST /completion with a plain
// transform of the prompt: each ||| segment of the text to translate comes back as "<target language>：<segment>".
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? "";

var model = Arg("-m");
if (!File.Exists(model))
{
    Console.Error.WriteLine($"llama_model_load: error loading model: failed to open {model}");
    return 1;
}
var prefix = $"http://{Arg("--host")}:{Arg("--port")}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.Error.WriteLine($"main: server is listening on {prefix} - starting the main loop");
var ready = DateTime.UtcNow.AddMilliseconds(300);

while (listener.IsListening)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}
return 0;

async Task Serve(HttpListenerContext context)
{
    var (status, body) = context.Request.Url!.AbsolutePath switch
    {
        "/health" when DateTime.UtcNow < ready => (503, """{"error":{"code":503,"message":"Loading model"}}"""),
        "/health" => (200, """{"status":"ok"}"""),
        "/completion" when context.Request.HttpMethod == "POST" => (200, Complete(await new StreamReader(context.Request.InputStream).ReadToEndAsync())),
        _ => (404, """{"error":{"code":404,"message":"File Not Found"}}"""),
    };
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static string Complete(string request)
{
    var prompt = JsonDocument.Parse(request).RootElement.GetProperty("prompt").GetString()!;
    // Hy-MT2 template: 将以下文本翻译为{language}，…：\n\n{text}<｜hy_Assistant｜>
    var target = Regex.Match(prompt, "翻译为([^，]+)，").Groups[1].Value;
    var start = prompt.IndexOf("\n\n", StringComparison.Ordinal) + 2;
    var text = prompt[start..prompt.IndexOf("<｜hy_Assistant｜>", StringComparison.Ordinal)];
    var content = string.Join(" ||| ", text.Split("|||").Select(s => $"{target}：{s.Trim()}"));
    return JsonSerializer.Serialize(new { content, stop = true, tokens_predicted = content.Length });
}
