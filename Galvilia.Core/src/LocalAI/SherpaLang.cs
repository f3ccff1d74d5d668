using System.Runtime.InteropServices;
using System.Text.Json;
using SherpaOnnx;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// Reads the detected language off a sherpa-onnx offline stream. The C# wrapper's
/// OfflineStream only hands back decoded text, but the C API's JSON result carries
/// a "lang" field with the recognized language in Whisper's <|en|> form.
/// </summary>
internal static class SherpaLang
{
    [DllImport("sherpa-onnx-c-api", EntryPoint = "SherpaOnnxGetOfflineStreamResultAsJson")]
    private static extern IntPtr GetJson(IntPtr stream);

    [DllImport("sherpa-onnx-c-api", EntryPoint = "SherpaOnnxDestroyOfflineStreamResultJson")]
    private static extern void DestroyJson(IntPtr json);

    public static string Of(OfflineStream stream)
    {
        // An empty string means no language for both a null result and unparseable JSON.
        IntPtr json = GetJson(stream.Handle);
        if (json == IntPtr.Zero)
        {
            return "";
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(json) ?? "{}");
            string value = doc.RootElement.TryGetProperty("lang", out JsonElement lang)
                ? lang.GetString() ?? ""
                : "";
            value = value.Trim();
            // "<|en|>" means en.
            return value.StartsWith("<|") && value.EndsWith("|>") && value.Length > 4
                ? value.Substring(2, value.Length - 4)
                : value;
        }
        catch (JsonException)
        {
            return "";
        }
        finally
        {
            // Runs after a successful parse and also after a JsonException, so the native result
            // is released on both paths.
            DestroyJson(json);
        }
    }
}
