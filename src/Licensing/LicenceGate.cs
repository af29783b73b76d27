using System;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvofen.Windows.Licensing;

/// <summary>
/// Device-local licence sidecar: the clock marks the gate remembers between launches.
/// </summary>
public sealed class LicenceStateFile
{
    private string directory;

    /// <summary>
    /// Save is reached from the timer tick, from refreshes and from wipes, so writes of the file
    /// are serialised.
    /// </summary>
    private readonly object _gate = new();

    public LicenceStateFile(string directory)
    {
        this.directory = directory;
    }

    private string FilePath => Path.Combine(directory, "state.json");

    public DateTimeOffset? LastIssuedAt { get; set; }

    /// <summary>Newest UTC clock reading the gate has recorded. <c>Decide</c>'s clock-reset
    /// check compares against it.</summary>
    public DateTimeOffset? LastSeenNow { get; set; }

    public DateTimeOffset? LastUpdateCheck { get; set; }

    /// <summary>
    /// A missing or malformed file yields a state with every mark null. A single field that cannot
    /// be parsed also reads as null.
    /// </summary>
    public static LicenceStateFile Load(string directory)
    {
        var state = new LicenceStateFile(directory);
        try
        {
            if (File.Exists(state.FilePath))
            {
                var root = JsonNode.Parse(File.ReadAllText(state.FilePath));
                if (root is JsonObject o)
                {
                    // Values are normalised to UTC so that comparisons do not depend on the offset
                    // they were written with.
                    DateTimeOffset? Get(string n) =>
                        o[n] is JsonValue v && v.TryGetValue<string>(out var s) &&
                        DateTimeOffset.TryParse(s, out var d) ? d.ToUniversalTime() : (DateTimeOffset?)null;

                    state.LastIssuedAt = Get("last_issued_at");
                    state.LastSeenNow = Get("last_seen_now");
                    state.LastUpdateCheck = Get("last_update_check");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { }
        return state;
    }

    public void Save()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var o = new JsonObject
                {
                    ["last_issued_at"] = Iso(LastIssuedAt),
                    ["last_seen_now"] = Iso(LastSeenNow),
                    ["last_update_check"] = Iso(LastUpdateCheck)
                };
                File.WriteAllText(FilePath, o.ToJsonString());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The round-trip "o" format keeps full precision and the offset, and Load parses it back. Null
    /// marks are written as JSON null.
    /// </summary>
    internal static string? Iso(DateTimeOffset? d) => d?.ToUniversalTime().ToString("o");
}

/// <summary>The gate itself: one certificate, one answer, and the machinery to earn a new
/// one. Every surface reads <see cref="Current"/> and reacts to <see cref="Changed"/>.</summary>
public sealed class LicenceGate : IDisposable
{
    private readonly DeviceIdentity _device;
    private readonly ISecretStore _secrets;
    private readonly byte[] _publicKey;
    private readonly Func<DateTimeOffset> _clock;
    private Timer? _timer;
    private LicencePayload? _payload;
    private LicenceSecrets? _stored;
    // Serialises refreshes: a scheduled one and an activation-triggered one could otherwise
    // run at the same time.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private readonly object _lock = new();
    /// <summary>
    /// _shown is what the UI sees and _real is the latest decision. The two differ only while a
    /// lock is held back during playback.
    /// </summary>
    private GateDecision _shown = new(GateState.Starting, GateReason.None, false);
    private GateDecision _real = new(GateState.Starting, GateReason.None, false);
    /// <summary>
    /// MinValue means no backoff, so the first refresh attempt may run at once.
    /// </summary>
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue makes the first PersistClock call always write.
    /// </summary>
    private DateTimeOffset _lastClockPersist = DateTimeOffset.MinValue;

    /// <summary>Called just before the gate would change what the user is looking at. The app
    /// wires it to "is anything playing?": a catalogue going under someone's hand is worse
    /// than a lock that lands half a minute late.</summary>
    public Func<bool> PlaybackActive { get; set; } = () => false;

    public LicenceGate(
        DeviceIdentity device,
        LicenceApi api,
        ISecretStore secrets,
        byte[] publicKey,
        string stateDirectory,
        Func<DateTimeOffset>? clock = null)
    {
        _device = device;
        Api = api;
        _secrets = secrets;
        _publicKey = publicKey;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        State = LicenceStateFile.Load(stateDirectory);
    }

    public static LicenceGate CreateDefault()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "licence");
        var identity = new DeviceIdentity(directory);
        var api = new LicenceApi(LicenceConfig.ApiBase, identity);
        return new LicenceGate(identity, api, new PlatformSecretStore(directory), LicenceConfig.PublicKey, directory);
    }

    public DeviceIdentity Device => _device;
    public LicenceApi Api { get; }
    public LicenceStateFile State { get; }
    public DateTimeOffset Now => _clock();

    // ---- What the UI acts on. Nothing else is consulted. ----
    public GateState Current => _shown.State;
    public GateReason Reason => _shown.Reason;

    public LicencePayload? Payload
    {
        get
        {
            lock (_lock)
            {
                return _payload;
            }
        }
    }

    /// <summary>True once the certificate's <c>check_after</c> has passed. Drives the
    /// background refresh timer.</summary>
    public bool RefreshDue => _real.NeedsRefresh ||
        (_payload is not null && _real.State != GateState.SignIn && Now >= _payload.CheckAfter);

    /// <summary>A lock was earned while the user was watching something from the catalogue.
    /// <see cref="Current"/> is unchanged until playback ends.</summary>
    public bool HasPendingLock { get; private set; }

    /// <summary>Why the last refresh was refused, shown in the paywall so support can tell a
    /// bad certificate from a server fault.</summary>
    public string? LastRefreshError { get; private set; }

    /// <summary>Fires whenever <see cref="Current"/> changes.</summary>
    public event Action? Changed;

    // ---- Lifecycle ----

    public async Task InitializeAsync()
    {
        // Keyring I/O is blocking and on a headless kiosk `secret-tool` can hang outright
        // (it needs D-Bus and an unlocked session), so it stays off the UI thread.
        _stored = await Task.Run<LicenceSecrets?>(() =>
        {
            // A keyring failure is treated as having no credentials, which leads to the sign-in
            // screen rather than an error.
            try { return _secrets.Load(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                return null;
            }
        });
        _payload = _stored is null
            ? null
            : LicenceCertificate.Verify(_stored.Certificate, _publicKey);

        var initiallyDue = GateRules.Decide(
            _payload,
            _device.DeviceId,
            Now,
            State.LastIssuedAt,
            State.LastSeenNow);

        // A stored certificate that would not unlock gets one bounded chance to refresh
        // before the gate is shown, so a slow server degrades to a fast lock, not a hang.
        if (_stored is not null && initiallyDue.State != GateState.Unlocked && initiallyDue.Reason != GateReason.Revoked)
        {
            // The 10-second cap bounds startup. On cancellation the gate opens with whatever the
            // stored certificate decides.
            using var cap = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await RefreshAsync(cap.Token); }
            catch (OperationCanceledException) { /* Lose the race cleanly */ }
        }

        // forceApply is required because Evaluate ignores every call while _real is still
        // Starting. This call is what leaves Starting, and it also bypasses the playback hold.
        Evaluate(forceApply: true);
        StartTimer();
        // Unlocked but past check_after: the refresh runs in the background and its result arrives
        // through Changed.
        if (_real.State == GateState.Unlocked && _real.NeedsRefresh)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>Schedules the periodic tick. Call after the paywall is up.</summary>
    public void StartTimer()
    {
        // ??= makes repeated calls do nothing. The first tick comes after 30 s and then every 60
        // s, on a thread-pool thread, so Changed may fire off the UI thread.
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
    }

    /// <summary>Re-reads the clock. Cheap, and safe to call from anywhere.</summary>
    public void Tick()
    {
        Evaluate();
        PersistClock();
        // A failed attempt pushes _nextAttempt ten minutes out, so ticks inside that window do not
        // call the server.
        if (_real.NeedsRefresh && _stored is not null && Now >= _nextAttempt)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>Called when the window regains focus. Re-reads the clock and asks for a fresh
    /// certificate when one is due, unless a failed attempt is still backing off.</summary>
    public void NotifyActivated()
    {
        Evaluate();
        if (_stored is not null && (_real.NeedsRefresh || RefreshDue) && Now >= _nextAttempt)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>Called when playback stops: a lock that was held back while something
    /// played lands now.</summary>
    public void NotifyPlaybackEnded()
    {
        // forceApply skips the playback hold. Without a pending lock there is nothing to apply.
        if (HasPendingLock)
        {
            Evaluate(forceApply: true);
        }
    }

    // ---- Enrolment ----

    /// <summary>Stores a certificate handed over by QR pairing.</summary>
    public bool AcceptEnrolment(string deviceToken, string certificate)
    {
        var payload = LicenceCertificate.Verify(certificate, _publicKey);
        // A certificate for another device is refused before anything is stored.
        if (payload is null || !string.Equals(payload.DeviceId, _device.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        _stored = new LicenceSecrets(deviceToken, certificate);
        _secrets.Save(_stored);
        ApplyCertificate(payload);
        // forceApply makes enrolment show at once, even while still Starting or during playback.
        Evaluate(forceApply: true);
        return true;
    }

    // ---- Refresh ----

    public async Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
    {
        // The wait honours ct, so the capped startup refresh can give up while another refresh
        // holds the lock.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // This snapshot keeps the token fixed for the whole call even if a sign-out clears
            // _stored meanwhile.
            var stored = _stored;
            if (stored is null) return RefreshOutcome.NoToken;
            string certificate;
            LicencePayload? payload;

            try
            {
                certificate = await Api.RefreshAsync(
                    stored.DeviceToken,
                    ct);
                payload = LicenceCertificate.Verify(certificate, _publicKey);
                if (payload is null ||
                    !string.Equals(payload.DeviceId, _device.DeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    LastRefreshError = "The licence server sent an invalid certificate.";
                    // An invalid certificate backs off like a network failure, and the stored
                    // certificate is kept.
                    _nextAttempt = Now.AddMinutes(10);
                    return RefreshOutcome.Failed;
                }
            }
            catch (ApiException ex) when (ex.Error == "revoked" || ex.Status == HttpStatusCode.Unauthorized)
            {
                // 401 or an explicit revocation: this installation is gone for good.
                WipeLocal();
                _payload = null;
                // _payload is cleared first, so Evaluate keeps this Revoked decision instead of
                // recomputing NoCertificate. apply: false holds the sign-in screen back while
                // something plays.
                SetDecision(new GateDecision(
                    GateState.SignIn, GateReason.Revoked,
                    NeedsRefresh: false), apply: false);
                return RefreshOutcome.Revoked;
            }
            catch (Exception ex) when (ex is ApiException or ApiOfflineException)
            {
                // Any other API error, or no connection at all, leaves the current certificate and
                // decision in place.
                LastRefreshError = ex.Message;
                _nextAttempt = Now.AddMinutes(10);
                return RefreshOutcome.Failed;
            }

            // The device token stays the same and only the certificate is replaced.
            _stored = new LicenceSecrets(stored.DeviceToken, certificate);
            try
            {
                _secrets.Save(_stored);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // The fresh certificate stays in memory; a save refusal must not turn a
                // good refresh into a lock. Next launch re-fetches.
            }
            LastRefreshError = null;
            _nextAttempt = DateTimeOffset.MinValue;

            ApplyCertificate(payload);
            // Without forceApply this does nothing while still Starting. During startup,
            // InitializeAsync's forced Evaluate applies the result.
            Evaluate();
            // A refresh that succeeds but does not unlock, for example an ended subscription or a
            // clock change, reports NoSubscription.
            return _real.State == GateState.Unlocked ? RefreshOutcome.Active : RefreshOutcome.NoSubscription;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    // ---- Sign out ----

    /// <summary>Unlinks this device, wipes the keyring and shows the sign-in screen. Returns
    /// whether the server took note of the unlink.</summary>
    public async Task<bool> SignOutAsync()
    {
        var stored = _stored;
        // Starts true, so having no token counts as nothing to tell the server.
        var telliedServer = true;
        if (stored is not null)
        {
            try
            {
                await Api.UnlinkAsync(stored.DeviceToken);
            }
            catch (Exception ex) when (ex is ApiException or ApiOfflineException)
            {
                // An offline unlink means the server keeps counting this device until it
                // ages out. The local wipe goes ahead regardless.
                telliedServer = ex is ApiException { Error: "revoked" };
            }
        }
        WipeLocal();
        _payload = null;
        // Sign-out is the user's own action, so it shows at once even during playback.
        SetDecision(
            new GateDecision(GateState.SignIn, GateReason.NoCertificate, NeedsRefresh: false),
            apply: true);
        return telliedServer;
    }

    /// <summary>A short-lived portal link for the current device. Throws
    /// <see cref="ApiException"/> or <see cref="ApiOfflineException"/>.</summary>
    public async Task<string> PortalLinkAsync(CancellationToken ct = default)
    {
        var stored = _stored ?? throw new InvalidOperationException("Not signed in.");
        return await Api.PortalLinkAsync(stored.DeviceToken, ct);
    }

    // ---- Internals ----

    private void ApplyCertificate(LicencePayload payload)
    {
        lock (_lock)
        {
            _payload = payload;
        }
        // A fresh certificate resets both marks, so any later clock set-back is measured from
        // here.
        State.LastIssuedAt = payload.IssuedAt;
        State.LastSeenNow = Now;
        State.Save();
    }

    private void WipeLocal()
    {
        _stored = null;
        try { _secrets.Clear(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
        }
        // Cleared marks mean the next sign-in is not blocked by clock marks left from before.
        State.LastIssuedAt = null;
        State.LastSeenNow = null;
        State.Save();
    }

    private void PersistClock()
    {
        var now = Now;
        // Persist the high-water only when the clock has moved forward, and at most once
        // a minute.
        if (State.LastSeenNow is { } lastSeen && now < lastSeen)
        {
            return;
        }
        // 55 s rather than 60 leaves room for timer jitter, so the 60-second tick still writes
        // every time.
        if (now - _lastClockPersist < TimeSpan.FromSeconds(55))
        {
            return;
        }
        _lastClockPersist = now;
        // Marks advance only while credentials exist, so after a wipe they stay null.
        if (_stored is not null)
        {
            State.LastSeenNow = now;
            State.Save();
        }
    }

    private void Evaluate(bool forceApply = false)
    {
        // Until the forced first evaluation, ticks and activations change nothing and the UI stays
        // on Starting.
        if (_real.State == GateState.Starting && !forceApply)
        {
            return;
        }

        LicencePayload? payload;
        lock (_lock)
        {
            payload = _payload;
        }

        GateDecision decision;
        // After a revocation, a null payload would make Decide say NoCertificate. Keeping _real
        // preserves the Revoked reason until new credentials arrive.
        if (payload is null && _real.Reason == GateReason.Revoked && _stored is null)
        {
            decision = _real;
        }
        else
        {
            decision = GateRules.Decide(payload, _device.DeviceId, Now,
                State.LastIssuedAt, State.LastSeenNow);
        }

        // A revoked status clears the keyring and the marks. Later evaluations then take the
        // branch above.
        if (decision.WipeCredentials)
        {
            WipeLocal();
            lock (_lock)
            {
                _payload = null;
            }
        }

        SetDecision(decision, forceApply);
    }

    private void SetDecision(GateDecision decision, bool apply)
    {
        bool changed;
        lock (_lock)
        {
            _real = decision;

            // Unlocking silently is always fine; locking silently while a card is open
            // pulls it apart underneath someone.
            var locking = decision.State is not GateState.Unlocked and not GateState.Starting;
            // A lock is held back only when leaving Unlocked during playback. _real still records
            // it, so Tick and RefreshDue act on the real state.
            if (!apply && locking && _shown.State == GateState.Unlocked && SafePlaybackActive())
            {
                HasPendingLock = true;
                return;
            }

            HasPendingLock = false;
            // Record equality compares all four fields, so a change in NeedsRefresh alone also
            // raises Changed.
            changed = _shown != decision;
            _shown = decision;
        }

        if (changed)
        {
            // Raised outside _lock, so handlers can read Payload without deadlocking.
            Changed?.Invoke();
        }
    }

    private bool SafePlaybackActive()
    {
        // A callback that throws counts as no playback, so the lock lands instead of waiting
        // forever.
        try { return PlaybackActive(); }
        catch { return false; }
    }

    /// <summary>For callers that have changed something <see cref="Current"/> reads without
    /// going through <see cref="SetDecision"/> (the paywall's mode flips).</summary>
    public void RaiseChanged() => Changed?.Invoke();

    public void Dispose()
    {
        _timer?.Dispose();
        // The gate owns Api and disposes it.
        Api.Dispose();
        _refreshLock.Dispose();
    }

}
