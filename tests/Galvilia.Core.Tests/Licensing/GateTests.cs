using Galvilia.Core.Licensing;

namespace Galvilia.Core.Tests.Licensing;

public class GateTests
{
    [Fact]
    public async Task The_pro_gate_closes_by_itself_when_the_trial_runs_out_while_the_program_is_open()
    {
        using var rig = new LicenseRig();
        using var manager = rig.Manager(timerChunk: TimeSpan.FromMilliseconds(50));
        Assert.True(manager.HasProAccess);
        Assert.Equal(TimeSpan.FromMilliseconds(50), manager.NextTrialCheck);
        var closed = new TaskCompletionSource();
        manager.Changed += () => { if (!manager.HasProAccess) closed.TrySetResult(); };

        rig.Now += TrialPolicy.Duration;

        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(manager.IsTrialActive);
        Assert.Null(manager.NextTrialCheck);
    }
}
