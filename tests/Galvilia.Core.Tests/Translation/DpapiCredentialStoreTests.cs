using Galvilia.Core.Translation;

namespace Galvilia.Core.Tests.Translation;

public class DpapiCredentialStoreTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("galvilia-keys-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Keys_are_saved_and_loaded_through_the_store_and_a_missing_DPAPI_is_reported()
    {
        var path = Path.Combine(dir, "Galvilia", "translation-keys.json");
        var store = new DpapiCredentialStore(path);

        // This machine has no DPAPI: the save fails and says why, and nothing is written.
        Assert.False(store.Save(TranslationProviderId.Baidu, new("secret", "app-1")));
        Assert.StartsWith("save: ", store.LastError);
        Assert.False(File.Exists(path));
        Assert.Equal(TranslationCredentials.Empty, store.Load(TranslationProviderId.Baidu));
        Assert.Null(store.LastError);

        // Clearing needs no encryption: the entry goes and the other providers' entries stay.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """{"version":1,"providers":{"deepl":"AQID","baidu":"BAUG"}}""");
        Assert.True(store.Save(TranslationProviderId.Baidu, new(" ", "")));
        Assert.Contains("\"deepl\": \"AQID\"", File.ReadAllText(path));
        Assert.DoesNotContain("baidu", File.ReadAllText(path));

        // A stored entry that cannot be decrypted reads as empty, with the reason kept.
        Assert.Equal(TranslationCredentials.Empty, store.Load(TranslationProviderId.DeepL));
        Assert.StartsWith("load: ", store.LastError);
    }
}
