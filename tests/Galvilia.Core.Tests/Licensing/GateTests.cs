/*
 * Checks that pro access gates both the headless command-line conversion and the conversion queue.
 * During the trial a remux succeeds. Once the clock passes the trial duration, the same command
 * exits with code 3, writes no output, and the queue refuses new jobs. A second test shows that an
 * open manager closes access on its own, through its expiry timer, when the clock is moved past
 * the trial.
 */
using Galvilia.Core.Integration;
using Galvilia.Core.Licensing;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Queue;

namespace Galvilia.Core.Tests.Licensing;

public class GateTests
{
    [Fact]
    public async Task Pro_access_opens_the_command_line_and_the_queue_during_the_trial_and_closes_them_after()
    {
        using var media = new TestMedia();
        var clip = media.Video();
        using var rig = new LicenseRig();
        var cmd = new LaunchCommand.Headless(HeadlessAction.Remux, clip, 50, "mkv", media.Dir);
        // Encoders throws, so the test fails if a remux ever asks for an encoder. HasProAccess
        // reads the given manager afresh on each call.
        Task<HeadlessResult> Run(LicenseManager license) => HeadlessConvert.RunAsync(cmd, new HeadlessServices
        {
            Paths = media.Paths,
            LogDirectory = media.Dir,
            HasProAccess = () => license.HasProAccess,
            Encoders = _ => throw new InvalidOperationException("a remux probes no encoder"),
        });

        using (var inTrial = rig.Manager())
            Assert.Equal(0, (await Run(inTrial)).ExitCode);
        // Removing the first run's output lets the later File.Exists check prove that the refused
        // run wrote nothing.
        File.Delete(media.PathOf("clip-breeze.mkv"));

        rig.Now += TrialPolicy.Duration;
        using var after = rig.Manager();
        var refused = await Run(after);
        Assert.Equal((3, null, HeadlessConvert.LicenseRequiredMessage), (refused.ExitCode, refused.OutputPath, refused.Message));
        Assert.False(File.Exists(media.PathOf("clip-breeze.mkv")));

        // The job runner throws, so any job that ran would surface as a failure. With
        // AcceptsNewJobs false, TryEnqueue is expected to return null and leave Jobs empty.
        var queue = new ConvertQueue((_, _, _, _) => throw new InvalidOperationException("no job may run"))
        {
            AcceptsNewJobs = () => after.HasProAccess,
        };
        var info = await MediaProbe.ProbeAsync(media.Paths, clip, CancellationToken.None);
        Assert.Null(queue.TryEnqueue(new(info, HeadlessConvert.PresetFor(cmd, true), media.Dir), LocText.Fixed("clip")));
        Assert.Empty(queue.Jobs);
    }

    [Fact]
    public async Task The_pro_gate_closes_by_itself_when_the_trial_runs_out_while_the_program_is_open()
    {
        using var rig = new LicenseRig();
        // Passing a chunk arms the expiry timer. With a trial two days long, the next check is
        // expected after the 50 ms chunk rather than at the trial's end.
        using var manager = rig.Manager(timerChunk: TimeSpan.FromMilliseconds(50));
        Assert.True(manager.HasProAccess);
        Assert.Equal(TimeSpan.FromMilliseconds(50), manager.NextTrialCheck);
        var closed = new TaskCompletionSource();
        // Changed can fire for other reasons, so the source completes only once access is actually
        // gone. TrySetResult tolerates repeat firings.
        manager.Changed += () => { if (!manager.HasProAccess) closed.TrySetResult(); };

        rig.Now += TrialPolicy.Duration;

        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(manager.IsTrialActive);
        Assert.Null(manager.NextTrialCheck);
    }
}
