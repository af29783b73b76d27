/*
 * Picks which licence screen covers the player through a single Screen value. SyncFromGate works
 * it out from the gate's state, the reason the gate gives and any mandatory update, then raises
 * again the computed paywall, banner, account and update texts. User actions run through commands.
 * The email code flow and the device picker end in HandleEnrolAsync. The other-device flow polls
 * the link API from a background loop until approval, rejection, a server-side expiry or sixteen
 * minutes have passed. Gate changes arrive through the Changed event and are posted to
 * SyncFromGate, and the link loop hands every UI write to the same post delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Cyvofen.Windows.Licensing;

namespace Cyvofen.Windows.ViewModels;

/// <summary>
/// The licensing surface shown over the player. It owns every screen that can stand in front
/// of the player — sign in, the free trial, another device, the paywall.
/// </summary>
public sealed class LicenceViewModel : ObservableObject, IDisposable
{
    private readonly LicenceGate _gate;
    private readonly UpdateChecker _updates;
    private readonly Action<Action> _post;
    private readonly Func<string, bool> _openUrl;
    private readonly DispatcherTimer? _resendTimer;

    private bool _busy;
    /// <summary>
    /// Seconds left before Resend is allowed. It is 30 after each send and drops by one per timer
    /// tick.
    /// </summary>
    private int _resendRemaining;
    private bool[,]? _linkQr;
    private bool[,]? _pricingQr;

    private LicenceScreen _screen = LicenceScreen.Checking;
    private string _email = "";
    private string _code = "";
    private string _error = "";
    private string _notice = "";
    private string _status = "";

    /// <summary>
    /// Belongs to the running link loop. StopLink sets it to null before cancelling, so a restart
    /// always gets a fresh token.
    /// </summary>
    private CancellationTokenSource? _linkCts;
    private string _linkCode = "";
    private string _linkUrl = "";
    /// <summary>
    /// Ticket from a DeviceLimit result, handed back when the user picks a device to replace.
    /// ResetSignIn clears it.
    /// </summary>
    private string _pendingTicket = "";

    private UpdateInfo? _update;
    private bool _updateDismissed;
    private bool _bannerDismissed;
    /// <summary>
    /// Starts at DateTimeOffset's default value, so the first update check is not throttled.
    /// </summary>
    private DateTimeOffset _lastUpdateCheckAttempt;

    public ObservableCollection<DeviceChoice> Devices { get; } = new();

    /// <summary>
    /// post and openUrl default to the Avalonia UI dispatcher and the system browser, and tests can
    /// pass their own. Passing useTimers as false leaves the resend timer null, so the countdown
    /// never ticks down.
    /// </summary>
    public LicenceViewModel(LicenceGate gate, Action<Action>? post = null,
                            Func<string, bool>? openUrl = null, bool useTimers = true)
    {
        _gate = gate;
        _updates = new UpdateChecker(gate.Api, gate.State, () => gate.Now);
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
        _openUrl = openUrl ?? ExternalBrowser.Open;

        if (useTimers)
        {
            _resendTimer = new DispatcherTimer(
                TimeSpan.FromSeconds(1),
                DispatcherPriority.Background,
                (_, _) => TickResend());
            // The timer is created stopped. StartResendCountdown starts it and TickResend stops it
            // at zero.
            _resendTimer.Stop();
        }
        Plans = new[]
        {
            new PlanOption("monthly",  "Monthly",  "£1.99",  "per month", null),
            new PlanOption("yearly",   "Yearly",   "£14.99", "per year",  "Best value"),
            new PlanOption("lifetime", "Lifetime", "£49.99", "one-off",   null),
        };
        // The QR is built once, while PricingUrl rebuilds the same address as text on each read.
        _pricingQr = QrMatrix.Create(gate.Api.BaseUrl + "/pricing");

        // The lambda reads the view model's own property on each call, so the host may set
        // PlaybackActive later. Unset counts as not playing.
        gate.PlaybackActive = () => PlaybackActive?.Invoke() ?? false;
        // Posting every gate change means SyncFromGate runs on the post target whatever thread
        // raised Changed.
        gate.Changed += () => _post(SyncFromGate);

        // Send depends on Busy, and Resend also on the countdown. Both re-check these through
        // RefreshCommands.
        SendCodeCommand = new AsyncRelayCommand(_ => SendCodeAsync(), _ => !Busy);
        ResendCommand = new AsyncRelayCommand(_ => SendCodeAsync(resend: true), _ => CanResend && !Busy);
        BackToWelcomeCommand = new RelayCommand(_ => GoWelcome());
        UseOtherDeviceCommand = new RelayCommand(_ => StartLink());
        // A parameter that is not a DeviceChoice becomes null and is ignored by ReplaceAsync.
        ChooseDeviceCommand = new AsyncRelayCommand(p => ReplaceAsync(p as DeviceChoice));
        ChoosePlanCommand = new AsyncRelayCommand(_ => OpenPortalAsync(forPlan: true));
        ManageAccountCommand = new AsyncRelayCommand(_ => OpenPortalAsync(forPlan: false));
        CheckAgainCommand = new AsyncRelayCommand(_ => CheckAgainAsync());
        SignOutCommand = new AsyncRelayCommand(_ => SignOutAsync());
        OpenPricingCommand = new RelayCommand(_ => _openUrl(gate.Api.BaseUrl + "/pricing"));
        DismissBannerCommand = new RelayCommand(_ => { _bannerDismissed = true; RaiseBanners(); });
        BannerActionCommand = new AsyncRelayCommand(_ => OpenPortalAsync(forPlan: true));
        DownloadUpdateCommand = new RelayCommand(_ => { if (_update is not null) _openUrl(_update.Url); });
        DismissUpdateCommand = new RelayCommand(_ => { _updateDismissed = true; RaiseUpdate(); });
        QuitCommand = new RelayCommand(_ => QuitRequested?.Invoke());

        // Sets the first screen from the gate's state before StartAsync runs.
        SyncFromGate();
    }

    /// <summary>
    /// Asked by the gate and by SyncFromGate. While it returns true, a mandatory update does not
    /// take over the screen.
    /// </summary>
    public Func<bool>? PlaybackActive { get; set; }

    public event Action? QuitRequested;
    public LicenceGate Gate => _gate;

    /// <summary>
    /// Initialises the gate, then syncs the screen and looks for updates.
    /// </summary>
    public async Task StartAsync()
    {
        // Failures of these three exception types are swallowed, and RaiseChanged still tells
        // listeners about the state the gate was left in.
        try { await _gate.InitializeAsync(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        { _gate.RaiseChanged(); }
        // Synced again either way. The update check is not awaited and reports later through its
        // own posted sync.
        _post(SyncFromGate);
        _ = CheckUpdatesAsync();
    }

    /// <summary>App came to the foreground.</summary>
    public void OnActivated()
    {
        // Each activation retries the update check, which is throttled to once per five minutes.
        _gate.NotifyActivated();
        _ = CheckUpdatesAsync();
    }

    public void NotifyPlayerClosed()
    {
        // Once playback has ended, the posted sync lets a held-back mandatory update take over.
        _gate.NotifyPlaybackEnded();
        _post(SyncFromGate);
    }

    public void Dispose()
    {
        // Disposing also disposes the gate, so the gate's lifetime ends with this view model.
        _linkCts?.Cancel();
        _resendTimer?.Stop();
        _gate.Dispose();
    }

    // ----- Screen -------------------------------------------------------------

    public LicenceScreen Screen
    {
        get => _screen;
        private set
        {
            // Only a real change raises the nine Is* flags, keeping them in step with Screen.
            if (!SetProperty(ref _screen, value)) return;
            foreach (var name in new[] { nameof(IsLocked), nameof(IsChecking), nameof(IsWelcome),
                nameof(IsCode), nameof(IsLink), nameof(IsPicker), nameof(IsTrialUsed), nameof(IsPaywall), nameof(IsMandatoryUpdate) })
                Raise(name);
        }
    }

    /// <summary>
    /// Every screen except None counts as locked, and HasLicenceBanner relies on this to show the
    /// banner only while unlocked.
    /// </summary>
    public bool IsLocked => _screen != LicenceScreen.None;
    public bool IsChecking => _screen == LicenceScreen.Checking;
    public bool IsWelcome => _screen == LicenceScreen.Welcome;
    public bool IsCode => _screen == LicenceScreen.Code;
    public bool IsLink => _screen == LicenceScreen.Link;
    public bool IsPicker => _screen == LicenceScreen.DevicePicker;
    public bool IsTrialUsed => _screen == LicenceScreen.TrialUsed;
    public bool IsPaywall => _screen == LicenceScreen.Paywall;
    public bool IsMandatoryUpdate => _screen == LicenceScreen.MandatoryUpdate;

    // ----- User input ---------------------------------------------------------

    public string Email
    {
        get => _email;
        set
        {
            // Editing the address clears any error and refreshes the subtitle that quotes it.
            if (SetProperty(ref _email, value)) { ErrorText = ""; Raise(nameof(CodeSubtitle)); }
        }
    }

    /// <summary>Six digits only. Verification fires the moment the sixth digit lands.</summary>
    public string Code
    {
        get => _code;
        set
        {
            // "12-34 5678" is cleaned to "123456", since everything but digits is dropped and only
            // six are kept.
            var cleaned = new string((value ?? "").Where(char.IsDigit).Take(6).ToArray());
            if (!SetProperty(ref _code, cleaned))
            {
                // The stored value did not change but the input held extra characters, such as
                // "123456x", so Code is raised to push the cleaned text back to the view.
                if (value != cleaned) Raise(nameof(Code));
                return;
            }
            if (cleaned.Length > 0) ErrorText = "";
            // The Busy check keeps a second submission from starting while one is still running.
            if (cleaned.Length == 6 && !Busy && IsCode) _ = VerifyAsync();
        }
    }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Refreshes Send and Resend so their enabled state follows Busy.
            if (SetProperty(ref _busy, value)) { Raise(nameof(NotBusy)); RefreshCommands(); }
        }
    }

    public bool NotBusy => !_busy;

    public string ErrorText
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value)) Raise(nameof(HasError));
        }
    }

    public bool HasError => _error.Length > 0;

    public string Notice
    {
        get => _notice;
        private set
        {
            if (SetProperty(ref _notice, value)) Raise(nameof(HasNotice));
        }
    }

    public bool HasNotice => _notice.Length > 0;

    public string StatusText
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value)) Raise(nameof(HasStatus));
        }
    }

    public bool HasStatus => _status.Length > 0;

    /// <summary>
    /// Quotes the trimmed address, which is what SendCodeAsync sends.
    /// </summary>
    public string CodeSubtitle =>
        $"We sent a 6-digit code to {_email.Trim()}. It stays valid for 15 minutes.";

    /// <summary>
    /// Both values are computed from _resendRemaining, so StartResendCountdown and TickResend raise
    /// them by hand.
    /// </summary>
    public bool CanResend => _resendRemaining <= 0;
    public string ResendLabel => CanResend ? "Resend code" : $"Resend code in {_resendRemaining}s";

    public string LinkCode
    {
        get => _linkCode;
        private set => SetProperty(ref _linkCode, value);
    }

    public string LinkUrl
    {
        get => _linkUrl;
        private set => SetProperty(ref _linkUrl, value);
    }

    public bool[,]? LinkQr
    {
        get => _linkQr;
        private set => SetProperty(ref _linkQr, value);
    }

    public bool[,]? PricingQr => _pricingQr;
    public string PricingUrl => _gate.Api.BaseUrl + "/pricing";

    public IReadOnlyList<PlanOption> Plans { get; }

    /// <summary>
    /// The two connectivity reasons share a title, and only the subtitle separates them.
    /// </summary>
    public string PaywallTitle => _gate.Reason switch
    {
        GateReason.SubscriptionEnded => "Your subscription has ended",
        GateReason.TrialEnded => "Your free trial has ended",
        GateReason.ClockChanged or GateReason.OfflineExpired => "Please check your connection",
        _ => "Choose a plan to continue",
    };

    public string PaywallSubtitle => _gate.Reason switch
    {
        GateReason.OfflineExpired =>
            "Cyvofen needs to confirm your licence online. Connect to the internet and check again.",
        GateReason.ClockChanged =>
            "This device's clock looks wrong, so Cyvofen needs to confirm your licence online. Connect to the internet and check again.",
        _ => "Pick a plan to keep watching. Your playlists and settings are safe and will be here " +
             "when you return.",
    };

    // ----- Commands -----------------------------------------------------------

    public RelayCommand BackToWelcomeCommand { get; }
    public RelayCommand UseOtherDeviceCommand { get; }
    public RelayCommand OpenPricingCommand { get; }
    public RelayCommand DismissBannerCommand { get; }
    public RelayCommand DismissUpdateCommand { get; }
    public RelayCommand DownloadUpdateCommand { get; }
    public RelayCommand QuitCommand { get; }
    public AsyncRelayCommand SendCodeCommand { get; }
    public AsyncRelayCommand ResendCommand { get; }
    public AsyncRelayCommand ChooseDeviceCommand { get; }
    public AsyncRelayCommand ChoosePlanCommand { get; }
    public AsyncRelayCommand ManageAccountCommand { get; }
    public AsyncRelayCommand CheckAgainCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    public AsyncRelayCommand BannerActionCommand { get; }

    private void RefreshCommands()
    {
        // These are the only commands whose can-execute checks depend on Busy or the countdown.
        SendCodeCommand.Refresh();
        ResendCommand.Refresh();
    }

    // ----- State from the gate ------------------------------------------------

    public void SyncFromGate()
    {
        // The update takes over only when it is mandatory and nothing is playing. During playback
        // the gate's normal screen is kept until a later sync.
        var forceUpdate = _update is { Mandatory: true } && !(PlaybackActive?.Invoke() ?? false);

        switch (_gate.Current)
        {
            case GateState.Starting:
                Screen = LicenceScreen.Checking;
                break;

            case GateState.Unlocked:
                StopLink();
                // A fresh sign-in must not keep the previous email, code or ticket around.
                if (IsLocked && Screen != LicenceScreen.MandatoryUpdate) ResetSignIn();
                // None is the unlocked screen, with no overlay.
                Screen = forceUpdate ? LicenceScreen.MandatoryUpdate : LicenceScreen.None;
                break;

            case GateState.Paywall:
                StopLink();
                Screen = forceUpdate ? LicenceScreen.MandatoryUpdate : LicenceScreen.Paywall;
                break;

            case GateState.SignIn:
                // Sign-in is never torn away from a screen the user is mid-way through.
                if (Screen is not (LicenceScreen.Code or LicenceScreen.Link or LicenceScreen.DevicePicker
                    or LicenceScreen.TrialUsed)
                    || forceUpdate)
                {
                    // This notice is set only here, and ResetSignIn or a successful send clears
                    // it.
                    if (_gate.Reason == GateReason.Revoked)
                        Notice = "This device was removed from your account.";
                    Screen = forceUpdate ? LicenceScreen.MandatoryUpdate : LicenceScreen.Welcome;
                }
                break;
        }

        // These texts depend on gate fields that SetProperty cannot see change, so they are raised
        // on every sync.
        foreach (var name in new[] { nameof(PaywallTitle), nameof(PaywallSubtitle) }) Raise(name);
        RaiseBanners();
        RaiseAccount();
        RaiseUpdate();
    }

    private void ResetSignIn()
    {
        // The Email setter also clears ErrorText and raises CodeSubtitle. The code is reset on its
        // backing field so the Code setter's auto-verify cannot fire.
        Email = "";
        _code = "";
        Raise(nameof(Code));
        ErrorText = "";
        Notice = "";
        StatusText = "";
        _pendingTicket = "";
        Devices.Clear();
    }

    private void GoWelcome()
    {
        StopLink();
        _resendTimer?.Stop();
        // Stops and zeroes the countdown and clears the code, but keeps the email for a new send.
        _resendRemaining = 0;
        _code = "";
        Raise(nameof(Code));
        ErrorText = "";
        StatusText = "";
        Screen = LicenceScreen.Welcome;
    }

    // ----- Email + code -------------------------------------------------------

    private static bool LooksLikeEmail(string e)
    {
        if (e.Length is < 5 or > 254) return false;
        var at = e.IndexOf('@');
        var dot = e.LastIndexOf('.');
        return at > 0 && dot > at + 1 && !e.Contains(' ') && !e.EndsWith('.');
    }

    private async Task SendCodeAsync(bool resend = false)
    {
        var email = _email.Trim();
        if (!LooksLikeEmail(email)) { ErrorText = "Enter a valid email address."; return; }

        Busy = true;
        ErrorText = "";
        try
        {
            await _gate.Api.EmailStartAsync(email);
            // Only on success is the trimmed address stored and the Code screen shown. On failure
            // the user stays put and sees the server's message.
            _email = email;
            Raise(nameof(Email));
            Raise(nameof(CodeSubtitle));
            _code = "";
            Raise(nameof(Code));
            Notice = "";
            Screen = LicenceScreen.Code;
            // Every send, resends included, restarts the countdown, which holds Resend off for
            // another 30 seconds.
            StartResendCountdown();
            if (resend) StatusText = "A new code is on its way.";
        }
        catch (Exception ex) when (ex is ApiException or ApiOfflineException)
        {
            ErrorText = ex.Message;
        }
        finally { Busy = false; }
    }

    private void StartResendCountdown()
    {
        // Thirty one-second ticks before Resend is enabled again.
        _resendRemaining = 30;
        Raise(nameof(CanResend));
        Raise(nameof(ResendLabel));
        RefreshCommands();
        _resendTimer?.Start();
    }

    private void TickResend()
    {
        // The count stops at zero. Trace: 30 becomes 29 and the label reads "Resend code in 29s".
        // At zero the timer stops and the label says "Resend code".
        if (_resendRemaining > 0) _resendRemaining--;
        if (_resendRemaining <= 0) _resendTimer?.Stop();
        Raise(nameof(CanResend));
        Raise(nameof(ResendLabel));
        RefreshCommands();
    }

    private async Task VerifyAsync()
    {
        // Guards both the Code setter's auto-trigger and any repeat call.
        if (Busy || _code.Length != 6) return;
        Busy = true;
        ErrorText = "";
        StatusText = "";
        try
        {
            var result = await _gate.Api.EmailVerifyAsync(_email.Trim(), _code);
            // Busy stays true until the result is handled, so the picker or the error shows up
            // before the commands re-enable.
            await HandleEnrolAsync(result);
        }
        catch (Exception ex) when (ex is ApiException or ApiOfflineException)
        {
            ErrorText = ex.Message;
            // A rejected code is cleared so typing six new digits tries again.
            _code = "";
            Raise(nameof(Code));
        }
        finally { Busy = false; }
    }

    // ----- Device limit -------------------------------------------------------

    private async Task ReplaceAsync(DeviceChoice? choice)
    {
        // Uses the ticket saved from the DeviceLimit result. The reply goes through the same
        // handling as a first enrolment, so another device limit shows the picker again.
        if (choice is null || Busy) return;
        Busy = true;
        ErrorText = "";
        try
        {
            var result = await _gate.Api.ReplaceDeviceAsync(_pendingTicket, choice.Id);
            await HandleEnrolAsync(result);
        }
        catch (Exception ex) when (ex is ApiException or ApiOfflineException)
        {
            ErrorText = ex.Message;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// The one place that interprets an enrolment result. A rejected certificate is shown as
    /// "we couldn't confirm this licence", never a silent unlock.
    /// </summary>
    private Task HandleEnrolAsync(EnrolResult result)
    {
        // Runs synchronously. For Linked, moving off the lock screen is left to the gate's Changed
        // event, and a kind without a case changes nothing.
        switch (result.Kind)
        {
            case EnrolKind.Linked:
                if (!_gate.AcceptEnrolment(result.DeviceToken, result.Certificate))
                    ErrorText = "The licence from the server could not be verified. Make sure you have the latest version of Cyvofen.";
                break;
            case EnrolKind.DeviceLimit:
                // A missing ticket becomes an empty string, and a missing device list shows an
                // empty picker.
                _pendingTicket = result.LinkTicket ?? "";
                Devices.Clear();
                foreach (var device in result.Devices ?? Array.Empty<DeviceSummary>())
                    Devices.Add(new DeviceChoice(device));
                StopLink();
                Screen = LicenceScreen.DevicePicker;
                break;
            case EnrolKind.TrialUsedOnDevice:
                StopLink();
                Screen = LicenceScreen.TrialUsed;
                break;
        }
        return Task.CompletedTask;
    }
    // ----- Device link --------------------------------------------------------

    private void StartLink()
    {
        // Any earlier link loop is cancelled before the new token is made.
        StopLink();
        _linkCts = new CancellationTokenSource();
        ErrorText = "";
        StatusText = "Getting a code…";
        LinkCode = "";
        LinkQr = null;
        Screen = LicenceScreen.Link;
        // Not awaited. The loop talks to the view only through post and is stopped only through
        // the token.
        _ = RunLinkAsync(_linkCts.Token);
    }

    private void StopLink()
    {
        // Cancels without disposing, and ignores a source that was already disposed.
        var cts = _linkCts;
        _linkCts = null;
        try { cts?.Cancel(); } catch (ObjectDisposedException) { /* already disposed */ }
    }

    /// <summary>
    /// Starts a link and polls it until it is approved (enrol and go), rejected (say so) or it
    /// runs out (say so, with a way to start again).
    /// </summary>
    private async Task RunLinkAsync(CancellationToken ct)
    {
        int pollSeconds;
        LinkStart start;
        DateTimeOffset startedAt;
        try
        {
            // The token reaches the start request, so a StopLink during it ends the loop through
            // the OperationCanceledException catch.
            start = await _gate.Api.LinkStartAsync(ct);
            // Waits at least two seconds between polls, whatever interval the server asks for.
            pollSeconds = Math.Max(2, start.PollInterval);
            startedAt = _gate.Now;
            var shortUrl = start.Url.StartsWith("https://")
                ? start.Url.Substring("https://".Length)
                : start.Url;
            var qr = QrMatrix.Create("https://" + shortUrl + "?c=" + start.Code.Replace("-", ""));

            // A cancel that arrives after the start call returned throws the new code away instead
            // of showing it.
            if (ct.IsCancellationRequested) return;
            _post(() =>
            {
                LinkCode = start.Code;
                LinkUrl = shortUrl;
                LinkQr = qr;
                StatusText = "Waiting for you to approve this device…";
            });
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            // A failure to start is shown as status text and ends the loop, while the Link screen
            // stays up.
            _post(() => StatusText = e.Message);
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            // ContinueWith swallows the delay's cancellation, so the next line ends the loop
            // instead of an exception.
            await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct).ContinueWith(_ => { });
            if (ct.IsCancellationRequested) return;
            // After 16 minutes of gate time the loop gives up and falls through to the expiry
            // message.
            if (_gate.Now - startedAt > TimeSpan.FromMinutes(16)) break;

            LinkPoll poll;
            // Polls by the displayed code and passes the token, so a cancel during the request
            // also ends the loop.
            try { poll = await _gate.Api.LinkPollAsync(start.Code, ct); }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is ApiException or ApiOfflineException)
            {
                // A dropped connection is retried; expiry ends it below.
                if (e is ApiException { Error: "expired" or "not_found" or "unauthorized" }) { break; }
                // Any other API error, and any offline failure, waits one interval and polls
                // again.
                continue;
            }

            // Any state other than Approved or Rejected keeps the loop polling.
            switch (poll.State)
            {
                case LinkState.Approved:
                    // Acceptance runs on the loop's thread. Only a refusal is posted, and success
                    // relies on the gate's change notification.
                    var accepted = _gate.AcceptEnrolment(poll.DeviceToken, poll.Certificate);
                    _post(() =>
                    {
                        if (!accepted)
                        {
                            // GoWelcome clears ErrorText, so the message is set after it.
                            GoWelcome();
                            ErrorText = "The licence from the server could not be verified. Make sure you have the latest version of Cyvofen.";
                        }
                    });
                    return;
                case LinkState.Rejected:
                    _post(() => { GoWelcome(); ErrorText = poll.Message ?? "The request was declined."; });
                    return;
                default:
                    continue;
            }
        }

        // Reached when the code timed out or the server reported it gone. A cancelled loop posts
        // nothing.
        if (!ct.IsCancellationRequested)
        {
            _post(() =>
            {
                GoWelcome();
                ErrorText = "This code has expired. Request a new one.";
            });
        }
    }

    // ----- Portal, re-check, sign out -----------------------------------------

    private async Task OpenPortalAsync(bool forPlan)
    {
        // Clears both texts before asking the gate for a portal link.
        StatusText = "";
        ErrorText = "";
        try
        {
            var url = await _gate.PortalLinkAsync();
            // If no browser opens, the pricing address is given as text instead.
            if (!_openUrl(url))
            {
                ErrorText = "Couldn't open your browser. Visit " + PricingUrl + " to choose a plan.";
                return;
            }
            StatusText = forPlan
                ? "Opened in your browser. When you've finished, come back and press “I've paid — check again”."
                : "Opened your account in the browser.";
        }
        catch (ApiException ex) when (ex.Error == "revoked")
        {
            // A revoked device refreshes the gate instead of showing an error, and the screen then
            // follows what the gate reports.
            await _gate.RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or ApiOfflineException or InvalidOperationException)
        {
            ErrorText = ex.Message;
        }
        // Raised again even when unchanged, for the paywall and unlocked views that show the
        // status.
        if (IsPaywall || Screen == LicenceScreen.None) Raise(nameof(StatusText));
    }

    private async Task CheckAgainAsync()
    {
        ErrorText = "";
        StatusText = "Checking…";
        // The checking text is shown while the refresh runs and then replaced by the outcome's
        // text, or by nothing.
        var outcome = await _gate.RefreshAsync();
        StatusText = "";
        switch (outcome)
        {
            case RefreshOutcome.Active:
                // The screen clears itself via SyncFromGate when unlocked.
                break;
            case RefreshOutcome.NoSubscription:
                // A gate that is already unlocked gets no "no plan" message.
                if (_gate.Current != GateState.Unlocked)
                    StatusText = "No active plan yet. Payments can take a minute to appear.";
                break;
            case RefreshOutcome.Failed:
                ErrorText = _gate.LastRefreshError ?? "Couldn't reach the server.";
                break;
        }
        // The posted sync changes the screen if the refresh unlocked the gate.
        _post(SyncFromGate);
    }

    private async Task SignOutAsync()
    {
        StopLink();
        // told is false when the server could not be reached. The local sign-out still happens,
        // and the notice explains how to free the slot.
        var told = await _gate.SignOutAsync();
        _post(() =>
        {
            ResetSignIn();
            Screen = LicenceScreen.Welcome;
            if (!told)
                Notice = "Signed out on this device. We couldn't reach the server, so remove it " +
                         "from your account on the website if you need the slot back.";
        });
    }

    // ----- Banner (unlocked, non-blocking) ------------------------------------

    public bool HasLicenceBanner => !_bannerDismissed && !IsLocked && BannerKind != "";

    public string BannerKind
    {
        get
        {
            var p = _gate.Payload;
            if (p is null || _gate.Current != GateState.Unlocked) return "";
            if (p.Status == "past_due") return "past_due";
            // DaysLeft never goes below zero, so a trial qualifies from two days down to zero. A
            // null result does not match the relational pattern, so a trial with no end date gets
            // no banner.
            if (p.Status == "trial" && DaysLeft(p) is <= 2) return "trial";
            return "";
        }
    }

    private int? DaysLeft(LicencePayload p)
    {
        if (p.AccessUntil is not { } until) return null;
        // Partial days round up and the result never goes below zero. Trace: 1.2 days left gives
        // 2, 0.3 gives 1, and an end that has passed gives 0.
        return (int)Math.Max(0, Math.Ceiling((until - _gate.Now).TotalDays));
    }

    public string BannerText
    {
        get
        {
            var p = _gate.Payload;
            if (p is null) return "";
            if (p.Status == "past_due")
                return "Your last payment didn't go through. We'll retry shortly — update your " +
                       "payment details to avoid interruption.";
            // Trace: 0 shows "Your free trial ends today.", 1 the singular text and 5 "Trial ends
            // in 5 days.". This text does not check Status, so BannerKind is what hides the banner
            // for other statuses.
            return DaysLeft(p) switch
            {
                0 => "Your free trial ends today.",
                1 => "Trial ends in 1 day.",
                { } n => $"Trial ends in {n} days.",
                null => "",
            };
        }
    }

    /// <summary>
    /// Any kind other than past_due, including the empty kind, gets the plan wording.
    /// </summary>
    public string BannerAction => BannerKind == "past_due" ? "Update payment" : "Choose a plan";
    public bool BannerIsWarning => BannerKind == "past_due";

    private void RaiseBanners()
    {
        // All five depend on the gate's payload or on dismissal, so they are raised together.
        foreach (var name in new[] { nameof(HasLicenceBanner), nameof(BannerKind), nameof(BannerText),
            nameof(BannerAction), nameof(BannerIsWarning) })
            Raise(name);
    }

    // ----- Account (settings screen) ------------------------------------------

    public bool HasAccount =>
        _gate.Payload is not null && _gate.Current is GateState.Unlocked or GateState.Paywall;

    /// <summary>
    /// A missing or empty email shows a dash.
    /// </summary>
    public string AccountEmail => _gate.Payload?.Email is { Length: > 0 } e ? e : "—";

    /// <summary>
    /// A trial status takes priority over the plan name. An unrecognised plan string is shown as it
    /// comes.
    /// </summary>
    public string AccountPlan => _gate.Payload is not { } p ? "—" : p.Status == "trial"
        ? "Free trial"
        : p.Plan switch
        {
            "monthly" => "Monthly",
            "yearly" => "Yearly",
            "lifetime" => "Lifetime",
            "comp" => "Complimentary",
            var other => other,
        };

    public string AccountStatus
    {
        get
        {
            if (_gate.Payload is not { } p) return "—";
            // Shows the day, the full month name and the year, in local time and the current
            // culture.
            string Date(DateTimeOffset d) => d.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
            // Statuses with an end date show it. An unrecognised status is shown as it comes.
            return p.Status switch
            {
                "trial" => p.AccessUntil is { } trialEnds ? "Trial ends " + Date(trialEnds) : "Free trial",
                "active" => p.AccessUntil is { } renewal
                    ? "Active — current period ends " + Date(renewal) : "Active",
                "past_due" => "Payment issue — we're retrying your card",
                "lifetime" => "Lifetime — never expires",
                "comp" => p.AccessUntil is { } compEnds
                    ? "Complimentary until " + Date(compEnds) : "Complimentary — no end date",
                "expired" => "Expired",
                var other => other,
            };
        }
    }

    public string AccountDevice => _gate.Device.DeviceName;

    public string AccountChecked
    {
        get
        {
            var p = _gate.Payload;
            // The payload's IssuedAt is shown as the last time the licence was confirmed.
            return p is null ? "" : $"Licence last confirmed {p.IssuedAt.ToLocalTime():d MMM yyyy, HH:mm}";
        }
    }

    private void RaiseAccount()
    {
        foreach (var name in new[] { nameof(HasAccount), nameof(AccountEmail), nameof(AccountPlan),
            nameof(AccountStatus), nameof(AccountDevice), nameof(AccountChecked) })
            Raise(name);
    }

    public async Task CheckUpdatesAsync()
    {
        // Allows at most one attempt per five minutes of gate time. The timestamp is set before
        // the await, so callers inside the window skip the check even if this attempt fails.
        if (_gate.Now - _lastUpdateCheckAttempt < TimeSpan.FromMinutes(5)) return;
        _lastUpdateCheckAttempt = _gate.Now;
        var update = await _updates.CheckAsync();
        // A null result leaves any update found earlier in place.
        if (update is null) return;
        _update = update;
        _post(() => { SyncFromGate(); });
    }

    // ----- Updates ------------------------------------------------------------

    public bool HasUpdate => _update is not null && !_update.Mandatory && !_updateDismissed;
    /// <summary>
    /// Only a non-mandatory update gets the dismissible banner. A mandatory one takes over the
    /// screen through SyncFromGate and uses MandatoryUpdateText.
    /// </summary>
    public string UpdateText => _update is null ? "" : "Update available — Cyvofen " + _update.Version + " is ready to download.";

    /// <summary>
    /// The outer Trim removes the trailing space left when there are no notes.
    /// </summary>
    public string MandatoryUpdateText => _update is null
        ? ""
        : ("Cyvofen " + _update.Version + " is required to continue. " + (_update.Notes ?? "").Trim()).Trim();

    private void RaiseUpdate()
    {
        foreach (var name in new[] { nameof(HasUpdate), nameof(UpdateText), nameof(MandatoryUpdateText) })
            Raise(name);
    }

    // ----- Test hooks (internal) ----------------------------------------------

    internal void PreviewUpdate(UpdateInfo info)
    {
        // These hooks write state directly and bypass the API. PreviewUpdate still goes through
        // SyncFromGate, so the gate's current state decides the screen.
        _update = info;
        _post(SyncFromGate);
    }

    internal void PreviewDevices(IEnumerable<DeviceSummary> devices)
    {
        Devices.Clear();
        foreach (var d in devices) Devices.Add(new DeviceChoice(d));
        Screen = LicenceScreen.DevicePicker;
    }

    internal void PreviewError(string text) => ErrorText = text;
    internal void PreviewNotice(string text) => Notice = text;
    internal void PreviewScreen(LicenceScreen screen) => Screen = screen;
    internal void PreviewLink(string code, string url)
    {
        LinkCode = code;
        LinkUrl = url;
        // Builds the QR the same way RunLinkAsync does, from a URL without its scheme and a code
        // without dashes.
        LinkQr = QrMatrix.Create("https://" + url + "?c=" + code.Replace("-", ""));
        StatusText = "Waiting for you to approve this device…";
        Screen = LicenceScreen.Link;
    }
}
