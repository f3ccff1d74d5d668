/*
 * Checks the trial. A new install gets two days of pro access that end exactly at
 * TrialPolicy.Duration, and moving the clock back by more than five minutes ends the trial for
 * good. The three trial slots merge to the earliest start, and an ended flag in any one slot wins.
 * The App's DPAPI slot keeps data only where DPAPI works.
 */
using Galvilia.Core.Licensing;

namespace Galvilia.Core.Tests.Licensing;

public class TrialTests
{
    [Fact]
    public void A_new_install_gets_a_two_day_trial_that_ends_at_its_expiry()
    {
        using var rig = new LicenseRig();
        var start = rig.Now;
        using (var first = rig.Manager())
        {
            Assert.True(first.HasProAccess);
            Assert.True(first.IsTrialActive);
            Assert.False(first.IsActivated);
            // Days remaining round up, so the count reads 2 at the start, still 1 one second
            // before the end, and 0 at the end.
            Assert.Equal(2, first.TrialDaysRemaining);
        }
        rig.Now = start + TrialPolicy.Duration - TimeSpan.FromSeconds(1);
        using (var lastSecond = rig.Manager())
        {
            Assert.True(lastSecond.HasProAccess);
            Assert.Equal(1, lastSecond.TrialDaysRemaining);
        }
        rig.Now = start + TrialPolicy.Duration;
        using var ended = rig.Manager();
        Assert.False(ended.HasProAccess);
        Assert.Equal(0, ended.TrialDaysRemaining);
        Assert.Null(ended.NextTrialCheck);
    }

    [Theory]
    [InlineData(4, true)]
    [InlineData(6, false)]
    public void Setting_the_clock_back_more_than_five_minutes_ends_the_trial_for_good(int minutesBack, bool stillOpen)
    {
        using var rig = new LicenseRig();
        // Two runs an hour apart move the clock forward, then the third run comes back 4 or 6
        // minutes. With 4 minutes the trial stays open, and with 6 it closes.
        rig.Manager().Dispose();
        rig.Now += TimeSpan.FromHours(1);
        rig.Manager().Dispose();
        rig.Now -= TimeSpan.FromMinutes(minutesBack);
        using var manager = rig.Manager();
        Assert.Equal(stillOpen, manager.HasProAccess);

        // Moving the clock forward again and reevaluating does not reopen a closed trial, and it
        // keeps an open one open.
        rig.Now += TimeSpan.FromMinutes(minutesBack);
        manager.ReevaluateTrial();
        Assert.Equal(stillOpen, manager.HasProAccess);
    }

    [Fact]
    public void The_slots_merge_to_the_earliest_start_and_an_ended_trial_in_any_slot_stays_ended()
    {
        using var rig = new LicenseRig();
        // A start 36 hours ago leaves 12 hours of a two-day trial, which shows as 1 day remaining.
        var earlier = TrialPolicy.NewRecord(rig.Now - TimeSpan.FromHours(36));
        rig.Slot("trial-roaming.dat").Write(TrialStore.Serialize(earlier));
        // Truncated JSON in the registry slot is logged as unreadable. The loop below then expects
        // all three slots to hold the merged start.
        rig.Slot("trial-registry.dat").Write("{\"startedAt\":");
        using (var manager = rig.Manager())
        {
            Assert.True(manager.IsTrialActive);
            Assert.Equal(1, manager.TrialDaysRemaining);
        }
        Assert.Contains(rig.Log, l => l.Contains("trial-registry.dat is unreadable"));
        foreach (var slot in new[] { "trial-local.dat", "trial-roaming.dat", "trial-registry.dat" })
            Assert.Equal(earlier.StartedAt, TrialStore.Deserialize(rig.Slot(slot).Read()!)!.StartedAt);

        // EndTrial writes an ended record only to the registry slot. Deleting the other two shows
        // that one ended slot is enough to keep access closed.
        rig.EndTrial();
        File.Delete(Path.Combine(rig.Dir, "trial-local.dat"));
        File.Delete(Path.Combine(rig.Dir, "trial-roaming.dat"));
        using var afterWipe = rig.Manager();
        Assert.False(afterWipe.HasProAccess);
    }

    [Fact]
    public void The_App_dpapi_file_slot_keeps_the_trial_only_where_dpapi_works()
    {
        using var rig = new LicenseRig();
        var path = Path.Combine(rig.Dir, "license", "trial.dat");
        var log = new List<string>();
        var store = new TrialStore([new DpapiFileSlot(path, "Galvilia.License.v1")], log.Add);
        store.Save(TrialPolicy.NewRecord(rig.Now));
        // DPAPI exists only on Windows. There, reading with a different entropy fails and sets
        // LastError; elsewhere the save fails and is logged, and nothing is written.
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(rig.Now, store.LoadMerged()!.StartedAt);
            var otherEntropy = new DpapiFileSlot(path, "other");
            Assert.Null(otherEntropy.Read());
            Assert.NotNull(otherEntropy.LastError);
        }
        else
        {
            Assert.False(File.Exists(path));
            Assert.Contains(log, l => l.StartsWith($"trial save failed at {path}: write: "));
            Assert.Null(store.LoadMerged());
        }
    }
}
