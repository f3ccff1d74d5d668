using System.Net;
using System.Net.Sockets;
using Galvilia.Core.Licensing;

namespace Galvilia.Core.Tests.Licensing;

/// <summary>Test double for the App's DPAPI slots (DPAPI is Windows-only): the string as plain text in a temp file.</summary>
internal sealed class FileSlot(string path) : IProtectedSlot
{
    public string Name => path;
    public string? LastError => null;
    public string? Read() => File.Exists(path) ? File.ReadAllText(path) : null;
    public bool Write(string value) { File.WriteAllText(path, value); return true; }
}

/// <summary>Tests that reach <see cref="LicenseRig.Unreachable"/> run alone: another test's stand-in could take the
/// port that was found free.</summary>
[CollectionDefinition("Unreachable licence server", DisableParallelization = true)]
public sealed class UnreachableLicenceServerCollection;

/// <summary>The licence manager wired the way the App's LicenseService.Create wires it, over temp-file slots and a
/// clock the test moves.</summary>
internal sealed class LicenseRig : IDisposable
{
    /// <summary>The App's offline public key (Galvilia.App/src/Services/LicenseService.cs), passed as it is.</summary>
    public const string ProductPublicKey = "+1jf6Faj5HbvoREIuT26VQ5HDcSsUGf8h7A62yaewvc=";

    private long ticks = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero).UtcTicks;

    public string Dir { get; } = Directory.CreateTempSubdirectory("galvilia-license-").FullName;
    public List<string> Log { get; } = [];
    public DateTimeOffset Now
    {
        get => new(Interlocked.Read(ref ticks), TimeSpan.Zero);
        set => Interlocked.Exchange(ref ticks, value.UtcTicks);
    }

    public FileSlot Slot(string name) => new(Path.Combine(Dir, name));

    public LicenseManager Manager(ILicenseBackend? backend = null, bool offline = true, TimeSpan? timerChunk = null) => new(new()
    {
        Now = () => Now,
        Trial = new([Slot("trial-local.dat"), Slot("trial-roaming.dat"), Slot("trial-registry.dat")], Add),
        Cache = new(Slot("license.dat"), Add),
        Device = new(() => "5b0d6c1e-2f4a-4e39-9c61-7a3f0e8d2b14", () => "Test CPU", "x64",
            [Slot("installation-registry.dat"), Slot("installation.dat")], [Slot("device-registry.dat"), Slot("device.dat")]),
        Backend = backend ?? new LicenseVerifier(null, Unreachable(), null),
        Offline = offline ? new OfflineLicenseVerifier(ProductPublicKey) : null,
        AppVersion = "1.4.2",
        Log = Add,
        ValidatingDelay = TimeSpan.Zero,
        ArmExpiryTimer = timerChunk is not null,
        MaxTimerChunk = timerChunk ?? TimeSpan.FromHours(1),
    });

    /// <summary>Leaves an ended trial in one slot, as after a trial that ran out.</summary>
    public void EndTrial() => Slot("trial-registry.dat").Write(TrialStore.Serialize(
        TrialPolicy.NewRecord(Now - TimeSpan.FromDays(3)) with { Expired = true }));

    /// <summary>A loopback address nothing listens on.</summary>
    public static Uri Unreachable()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new($"http://127.0.0.1:{port}/");
    }

    /// <summary>The activation phases the manager reports, repeats folded.</summary>
    public static List<ActivationPhaseKind> Phases(LicenseManager manager)
    {
        var kinds = new List<ActivationPhaseKind>();
        manager.Changed += () =>
        {
            var kind = manager.Phase.Kind;
            lock (kinds) if (kinds.Count == 0 || kinds[^1] != kind) kinds.Add(kind);
        };
        return kinds;
    }

    private void Add(string line) { lock (Log) Log.Add(line); }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
