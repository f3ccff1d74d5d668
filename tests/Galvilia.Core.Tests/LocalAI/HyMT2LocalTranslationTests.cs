/*
 * Runs Hy-MT2 local translation through the built-in adapter, the shared translator and the
 * llama-server host. Each test uses a temp model root and the executable from the test output
 * folder. One test checks that grouped lines come back split one per line in order; the other
 * checks the errors for a missing model file and a missing server executable. Dispose stops the
 * shared host so that the next test starts it afresh.
 */
using Galvilia.Core.LocalAI;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Tests.LocalAI;

/// <summary>
/// Hy-MT2 local translation: BuiltInHyMT2TranslationAdapter -> HyMT2Translator -> LlamaServerHost -> the llama-server
/// stand-in (stubs/LlamaServer).
/// </summary>
[Collection("LocalAI")]
public sealed class HyMT2LocalTranslationTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("galvilia-hymt2-").FullName;

    public HyMT2LocalTranslationTests()
    {
        // Root and ExePath are static settings, so every test sets them again in its constructor.
        LocalModels.Root = dir;
        LlamaServerHost.ExePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");
    }

    /// <summary>A model file of the exact length (sparse), which is what "downloaded" means.</summary>
    private static void Download()
    {
        var path = LocalModels.HyMT2ModelPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var model = File.Create(path);
        // The expected length comes from the first entry of the HyMT2 file list.
        model.SetLength(LocalModels.Files(LocalModelId.HyMT2)[0].Size);
    }

    [Fact]
    public async Task GroupedLines_ComeBackSplitPerLineInOrder()
    {
        Download();
        string[] lines =
        [
            "Good morning, everyone.", "The train leaves at nine.", "Please bring your tickets.",
            "We will meet at the station.", "Lunch is on the train.", "See you tomorrow.", "",
        ];

        var translated = await new BuiltInHyMT2TranslationAdapter()
            .TranslateAsync(lines, "English", TranslationCredentials.Empty, CancellationToken.None);

        // Every non-empty line is expected back, in order, with the prefix written in the
        // assertion, and the trailing empty line is expected to stay empty.
        Assert.Equal([.. lines[..^1].Select(l => "英语：" + l), ""], translated);
    }

    [Fact]
    public async Task ModelNotDownloadedOrServerMissing_ThrowLocalAIException()
    {
        var missingModel = await Assert.ThrowsAsync<LocalAIException>(() =>
            HyMT2Translator.Shared.TranslateBatchAsync(["Hello there."], "en", CancellationToken.None));
        Assert.StartsWith("model missing", missingModel.Detail);

        Download();
        // The model is created first, so the error now comes from the executable path, which names
        // a file that does not exist.
        LlamaServerHost.ExePath = Path.Combine(dir, "llama-server");
        var missingServer = await Assert.ThrowsAsync<LocalAIException>(() =>
            HyMT2Translator.Shared.TranslateBatchAsync(["Hello there."], "en", CancellationToken.None));
        Assert.StartsWith("missing", missingServer.Detail);
    }

    public void Dispose()
    {
        LlamaServerHost.Shared.Stop();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
