using System.Net.Http;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Licensing;

/// <summary>
/// The app's single answer to "may this user run a conversion right now?".
/// Composes the activated state (server + offline licences) with the local
/// trial, so the rest of the app consults one authority instead of talking
/// to the backend itself.
/// </summary>
public sealed class LicenseManager : IDisposable
{
    private readonly LicenseEnvironment env;
    private readonly object gate = new();
    private Timer? expiryTimer;
    private bool didRefreshOnLaunch;
    private int successToken;

    private bool isActivated;
    private string? statusText;
    private int? daysRemaining;
    private ActivationPhase phase = ActivationPhase.Idle;
    private bool isTrialActive;
    private int trialDaysRemaining;
    private bool canRequestOfflineActivation;
    private string? connectionStatus;
    private TimeSpan? nextTrialCheck;
    private string? offlineCode;

    public LicenseManager(LicenseEnvironment env)
    {
        this.env = env;

        // Cached values are applied first so that a still-valid offline code can override them
        // before the trial is evaluated against the resulting activation state.
        var cached = env.Cache.Load();
        this.isActivated = cached.IsPro;
        this.statusText = cached.StatusText;
        this.daysRemaining = cached.DaysRemaining;
        this.offlineCode = cached.OfflineCode;
        // This runs before ReevaluateTrial on purpose: the trial reads isActivated, so restoring
        // an offline licence afterwards would leave isTrialActive set for an activated device.
        RestoreOfflineLicenseIfValid();

        ReevaluateTrial();
    }

    /// <summary>
    /// Fired after any change to state the UI observes, on an arbitrary
    /// thread. A UI host is expected to marshal to its own dispatcher.
    /// </summary>
    public event Action? Changed;

    public bool IsActivated { get { lock (gate) return isActivated; } }

    public bool IsPro => IsActivated;
    public bool IsTrialActive { get { lock (gate) return isTrialActive; } }
    public int TrialDaysRemaining { get { lock (gate) return trialDaysRemaining; } }

    /// <summary>
    /// The grant consumers should check: an activated device, or one still
    /// inside its trial window.
    /// </summary>
    public bool HasProAccess { get { lock (gate) return isActivated || isTrialActive; } }

    public string? StatusText { get { lock (gate) return statusText; } }
    public int? DaysRemaining { get { lock (gate) return daysRemaining; } }
    public ActivationPhase Phase { get { lock (gate) return phase; } }
    public bool CanRequestOfflineActivation { get { lock (gate) return canRequestOfflineActivation; } }
    public string? ConnectionStatus { get { lock (gate) return connectionStatus; } }

    /// <summary>How long until the trial's next visible state change, so
    /// the UI can wake exactly then instead of polling. Null once expired,
    /// or while activated (the trial no longer counts down).</summary>
    public TimeSpan? NextTrialCheck { get { lock (gate) return nextTrialCheck; } }

    /// <summary>The device hash shown in Settings and included in offline
    /// activation codes.</summary>
    public string Hwid => env.Device.Hwid;

    /// <summary>
    /// Re-evaluates the trial against the current clock. Called at launch,
    /// after activation changes, and when the trial's expiry boundary
    /// arrives.
    /// </summary>
    public void ReevaluateTrial()
    {
        var now = env.Now();
        lock (gate)
        {
            var existing = env.Trial.LoadMerged();
            // A missing record starts a fresh trial at the current time, and the result is saved
            // at once, so only the first launch ever logs "trial started".
            var evaluated = TrialPolicy.Reevaluate(existing ?? TrialPolicy.NewRecord(now), now);
            env.Trial.Save(evaluated);

            if (existing is null)
                env.Log?.Invoke($"trial started: expires {evaluated.ExpiresAt:u}");
            else if (evaluated.Expired && !existing.Expired)
                env.Log?.Invoke($"trial expired (now {now:u}, expiresAt {evaluated.ExpiresAt:u}, lastSeen {existing.LastSeenAt:u})");

            // An activated device never counts as being on trial, even when the trial record
            // itself has not expired.
            isTrialActive = !isActivated && !evaluated.Expired;
            trialDaysRemaining = TrialPolicy.DaysRemaining(evaluated, now);
            ScheduleExpiryCheck(evaluated, now);
        }
        RaiseChanged();
    }

    // Galvilia wakes only at the moment the trial's state will change: a
    // second past the expiry boundary (so ReevaluateTrial observes it as
    // expired with certainty), or nothing at all when there is nothing left
    // to wake for. Very long spans are re-armed in bounded chunks rather
    // than relying on a single system timer's range.
    private void ScheduleExpiryCheck(TrialPolicy.Record record, DateTimeOffset now)
    {
        // Any earlier timer is always torn down before deciding, so at most one expiry timer is
        // ever armed.
        expiryTimer?.Dispose();
        expiryTimer = null;
        nextTrialCheck = null;

        if (isActivated) return;
        var until = TrialPolicy.TimeUntilExpiry(record, now);
        if (until is null) return;

        // The extra second puts the wake-up just past the boundary. For example, 3 days until
        // expiry gives a due time of 3 days and 1 second, which is then capped at MaxTimerChunk.
        var due = until.Value + TimeSpan.FromSeconds(1);
        if (due > env.MaxTimerChunk) due = env.MaxTimerChunk;
        nextTrialCheck = due;
        if (!env.ArmExpiryTimer) return;
        // This is a one-shot timer. The callback re-evaluates the trial and re-arms itself through
        // ScheduleExpiryCheck, which is how long spans get covered in chunks.
        expiryTimer = new Timer(_ => ReevaluateTrial(), null, due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Launch-time refresh. Runs once per process no matter how often it is
    /// called.
    /// </summary>
    public async Task RefreshStatusOnLaunchAsync()
    {
        lock (gate)
        {
            // The flag is set under the lock before awaiting, so concurrent callers cannot both
            // start a refresh.
            if (didRefreshOnLaunch) return;
            didRefreshOnLaunch = true;
        }

        await RefreshStatusAsync();
    }

    private async Task RefreshStatusAsync()
    {
        // A device holding a verified offline code never asks the server, so a server answer can
        // never replace the offline grant.
        if (IsOfflineActivationCached()) return;

        LicenseStatus status;
        try
        {
            status = await env.Backend.GetStatusAsync(Hwid);
        }
        catch (Exception ex) when (ex is LicenseException or HttpRequestException or TaskCanceledException)
        {
            // Best-effort: network trouble is a skip, never a lockout.
            env.Log?.Invoke($"status refresh skipped: {ex.Message}");
            return;
        }
        env.Log?.Invoke($"status refreshed: isPro={status.IsPro} plan={status.PlanType} days={status.DaysRemaining}");
        // Any other exception type escapes to the caller.
        ApplyStatus(status.IsPro, status.StatusText, status.DaysRemaining);
    }

    /// <summary>
    /// Activate with a licence key (online or offline code). Drives the
    /// phase the Settings page renders.
    /// </summary>
    public async Task ActivateAsync(string rawKey)
    {
        // Only surrounding whitespace is removed. An all-blank key fails here without reaching the
        // backend.
        var key = rawKey.Trim();
        if (key.Length == 0)
        {
            SetPhase(new ActivationPhase(ActivationPhaseKind.Failed, LocText.L("请输入激活码。")));
            return;
        }

        lock (gate)
        {
            // Fallback and connection hints from any earlier attempt are cleared so they do not
            // carry over into this one.
            canRequestOfflineActivation = false;
            connectionStatus = null;
        }

        // An offline code is checked locally and never goes through the backend path.
        if (OfflineLicenseVerifier.IsOfflineCode(key))
        {
            ActivateOffline(key);
            return;
        }

        SetPhase(new ActivationPhase(ActivationPhaseKind.Validating));
        try
        {
            await Task.Delay(env.ValidatingDelay);
            SetPhase(new ActivationPhase(ActivationPhaseKind.Binding));

            var result = await env.Backend.RedeemAsync(
                key, Hwid, env.Platform, env.Device.InstallationId(),
                onConnectionStatus: message =>
                {
                    lock (gate) connectionStatus = message;
                    RaiseChanged();
                });

            // A missing IsPro in a successful redeem is treated as granting Pro.
            var isPro = result.IsPro ?? true;
            LocText successText;
            if (result.IsLifetime == true)
            {
                successText = LocText.L("欢迎使用 Galvilia Pro，您的授权已永久激活。");
            }
            else if (result.StatusText is { } status)
            {
                successText = LocText.Fixed(status);
            }
            else
            {
                successText = LocText.L("Galvilia Pro 授权已确认，欢迎回来。");
            }
            env.Log?.Invoke($"redeem ok: isPro={result.IsPro} plan={result.PlanType} lifetime={result.IsLifetime}");
            lock (gate) connectionStatus = null;
            // The redeem result carries no day count. The follow-up refresh below fills it in when
            // the server answers.
            ApplyStatus(isPro, result.StatusText, null);
            SetPhase(new ActivationPhase(ActivationPhaseKind.Succeeded, successText));
            ClearSuccessAfterDelay();

            // Network failures in this refresh are swallowed inside it, so a successful redeem
            // still stands.
            await RefreshStatusAsync();
        }
        catch (LicenseException ex)
        {
            env.Log?.Invoke($"redeem failed: status={ex.StatusCode} code={ex.Code} {ex.Message}");
            lock (gate)
            {
                connectionStatus = null;
                // Fallback is offered only for unreachable-server failures, not when the server
                // refused the key.
                if (ex.CanUseOfflineFallback)
                    canRequestOfflineActivation = true;
            }
            SetPhase(new ActivationPhase(ActivationPhaseKind.Failed, ex.Reason));
        }
    }

    /// <summary>
    /// Dismisses a failed activation so the user can see and retry setup
    /// again. No-op in any other phase.
    /// </summary>
    public void ResetFailure()
    {
        lock (gate)
        {
            if (phase.Kind != ActivationPhaseKind.Failed) return;
            phase = ActivationPhase.Idle;
            canRequestOfflineActivation = false;
        }
        RaiseChanged();
    }

    /// <summary>A token the user can send us to request an offline code.</summary>
    public string OfflineActivationRequestCodeText() =>
        OfflineActivationRequestCode.Make(Hwid, env.AppVersion);

    private void ApplyStatus(bool isPro, string? text, int? days)
    {
        lock (gate)
        {
            // The cache is written inside the lock, so the persisted state and the in-memory state
            // always change together.
            isActivated = isPro;
            statusText = text;
            daysRemaining = days;
            env.Cache.Save(new LicenseCacheData(isPro, text, days, offlineCode));
        }
        // Activation state feeds the trial flag, so the trial is re-evaluated after every status
        // change.
        ReevaluateTrial();
    }

    private void ActivateOffline(string code)
    {
        SetPhase(new ActivationPhase(ActivationPhaseKind.Validating));
        try
        {
            var license = VerifyOffline(code);
            // The code is stored only after it verifies, and ApplyStatus below then persists it
            // with the cache.
            lock (gate) offlineCode = code;

            env.Log?.Invoke($"offline activation ok: type={license.LicenseType} lifetime={license.IsLifetime}");
            var success = license.IsLifetime
                ? LocText.L("欢迎使用 Galvilia Pro，您的离线授权已永久激活。")
                : LocText.L("Galvilia Pro 离线授权已确认，欢迎回来。");
            ApplyStatus(true, "Offline " + license.LicenseType, null);
            SetPhase(new ActivationPhase(ActivationPhaseKind.Succeeded, success));
            ClearSuccessAfterDelay();
        }
        catch (OfflineLicenseException ex)
        {
            env.Log?.Invoke("offline activation failed: " + ex.Error);
            SetPhase(new ActivationPhase(ActivationPhaseKind.Failed, ex.Reason));
        }
    }

    private void ClearSuccessAfterDelay()
    {
        // Each success takes a new token, so an older pending clear cannot reset a newer success
        // message.
        var token = Interlocked.Increment(ref successToken);
        // TaskScheduler.Default rather than the ambient scheduler: this
        // continuation's result is only ever observed through the Changed
        // event.
        _ = Task.Delay(env.SuccessClearDelay).ContinueWith(_ =>
        {
            lock (gate)
            {
                // The clear also skips the reset if the phase has already moved on, such as to
                // Failed or Validating.
                if (token != successToken || phase.Kind != ActivationPhaseKind.Succeeded) return;
                phase = ActivationPhase.Idle;
            }
            RaiseChanged();
        }, TaskScheduler.Default);
    }

    private void RestoreOfflineLicenseIfValid()
    {
        if (!HasValidOfflineLicense()) return;
        lock (gate)
        {
            isActivated = true;
            // Restored offline licences always show this fixed text, whatever their actual licence
            // type.
            statusText = "Offline lifetime";
            daysRemaining = null;
        }
    }

    private bool HasValidOfflineLicense()
    {
        var code = offlineCode;
        if (code is null) return false;
        try
        {
            _ = VerifyOffline(code);
            return true;
        }
        catch (OfflineLicenseException)
        {
            return false;
        }
    }

    private bool IsOfflineActivationCached()
    {
        // Only an offline code that still verifies for this device skips
        // the server refresh.
        return HasValidOfflineLicense();
    }

    private OfflineLicense VerifyOffline(string code)
    {
        // Without a verifier, every offline code fails as InvalidPublicKey, so
        // HasValidOfflineLicense reports false.
        var offline = env.Offline ?? throw new OfflineLicenseException(OfflineLicenseError.InvalidPublicKey);
        return offline.Verify(code, Hwid);
    }

    private void SetPhase(ActivationPhase value)
    {
        lock (gate) phase = value;
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        // A failing subscriber is logged and swallowed, so it cannot break licence state changes
        // or kill a timer thread.
        try { Changed?.Invoke(); } catch (Exception ex) { env.Log?.Invoke("license changed handler failed: " + ex.Message); }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Disposal only stops the timer. A delayed success-clear that is already pending can
            // still fire afterwards.
            expiryTimer?.Dispose();
            expiryTimer = null;
        }
    }

}
