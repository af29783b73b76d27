/*
 * Drives the licence overlay for the player. A single Screen value, worked out from the gate's
 * state and from any pending update, picks which blocking screen is shown, and the bound Is*
 * flags, banner texts and account texts are raised again from it. The email-and-code sign-in and
 * the device picker call the gate's API and end in HandleEnrolAsync, while the
 * link-from-another-device flow polls in a background loop and ends in AcceptEnrolment. The gate
 * reports its own changes through its Changed event, which is passed to the post delegate and
 * reaches SyncFromGate. The link loop sends all its UI writes through that same delegate.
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
using Cyvofen.Linux.Licensing;

namespace Cyvofen.Linux.ViewModels;

/// <summary>
/// Every screen the overlay can show. Unlocked is the only value for which IsLocked is false, and
/// the view model starts in Checking.
/// </summary>
public enum LicenceScreen
{
    Unlocked,
    Checking,
    Welcome,
    Code,
    Link,
    DevicePicker,
    TrialUsed,
    Paywall,
    MandatoryUpdate
}

public sealed class LicenceViewModel : ObservableObject, IDisposable
{
    private readonly LicenceGate _gate;
    private readonly UpdateChecker _updates;
    private readonly Action<Action> _post;
    private readonly Func<string, bool> _openUrl;
    /// <summary>
    /// Null when the constructor is told not to use timers. In that case the countdown is set to 30
    /// on each send but never ticks down, so CanResend stays false.
    /// </summary>
    private readonly DispatcherTimer? _resendTimer;

    private LicenceScreen _screen = LicenceScreen.Checking;
    private string _email = "";
    private string _code = "";
    private bool _busy;
    private string _error = "";
    private string _notice = "";
    private string _status = "";
    /// <summary>
    /// Seconds until Resend is allowed. It is set to 30 after each send and lowered by one on each
    /// timer tick.
    /// </summary>
    private int _resendRemaining;
    private string _linkCode = "";
    private string _linkUrl = "";
    private bool[,]? _linkQr;
    private bool[,]? _pricingQr;
    /// <summary>
    /// Ticket from a DeviceLimit result. It is handed back to ReplaceDeviceAsync when the user
    /// picks a device to remove, and ResetSignIn clears it.
    /// </summary>
    private string _pendingTicket = "";
    /// <summary>
    /// Belongs to the current link attempt. StopLink sets it to null before cancelling, so a new
    /// attempt never shares a token with an old one.
    /// </summary>
    private CancellationTokenSource? _linkCts;
    private UpdateInfo? _update;
    private bool _updateDismissed;
    private bool _bannerDismissed;
    /// <summary>
    /// Starts at DateTimeOffset's default value, so the first CheckUpdatesAsync call passes the
    /// five-minute throttle.
    /// </summary>
    private DateTimeOffset _lastUpdateCheckAttempt;

    public LicenceViewModel(LicenceGate gate,
        Action<Action>? post = null,
        Func<string, bool>? openUrl = null,
        bool useTimers = true)
    {
        _gate = gate;
        _updates = new UpdateChecker(gate.Api, gate.State, () => gate.Now);
        // By default actions are posted onto the Avalonia UI thread. A caller can pass a delegate
        // that runs the action inline, which makes every posted sync synchronous.
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
        _openUrl = openUrl ?? ExternalBrowser.Open;

        if (useTimers)
        {
            // The timer is created stopped. StartResendCountdown starts it, and TickResend stops
            // it when the count reaches zero.
            _resendTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => TickResend());
            _resendTimer.Stop();
        }

        Plans =
        [
            new PlanOption("monthly", "Monthly", "£1.99", "per month", null),
            new PlanOption("yearly", "Yearly", "£14.99", "per year", "Best value"),
            new PlanOption("lifetime", "Lifetime", "£49.99", "one-off", null),
        ];
        // The pricing QR is built once from the API base URL. PricingUrl rebuilds the same address
        // as text each time it is read.
        _pricingQr = QrMatrix.Create(gate.Api.BaseUrl + "/pricing");

        // The gate calls this lambda, which reads the view model's PlaybackActive property on
        // every call. The host can therefore set that property after construction, and an unset
        // property counts as not playing.
        gate.PlaybackActive = () => PlaybackActive?.Invoke() == true;
        // Every gate change is posted rather than handled inline, so SyncFromGate runs on the post
        // target whatever thread raised Changed.
        gate.Changed += () => _post(SyncFromGate);

        // Send is disabled while Busy. Resend also waits for the countdown. Busy and the countdown
        // both call RefreshCommands so these predicates are checked again.
        SendCodeCommand = new AsyncRelayCommand(_ => SendCodeAsync(), _ => !Busy);
        ResendCommand = new AsyncRelayCommand(_ => SendCodeAsync(resend: true), _ => CanResend && !Busy);
        BackToWelcomeCommand = new RelayCommand(_ => GoWelcome());
        UseOtherDeviceCommand = new RelayCommand(_ => StartLink());
        // The parameter is expected to be a DeviceChoice. Anything else becomes null, and
        // ReplaceAsync then returns without acting.
        ChooseDeviceCommand = new AsyncRelayCommand(p => ReplaceAsync(p as DeviceChoice));
        ChoosePlanCommand = new AsyncRelayCommand(_ => OpenPortalAsync(forPlan: true));
        ManageAccountCommand = new AsyncRelayCommand(_ => OpenPortalAsync(forPlan: false));
        CheckAgainCommand = new AsyncRelayCommand(_ => CheckAgainAsync());
        SignOutCommand = new AsyncRelayCommand(_ => SignOutAsync());
        OpenPricingCommand = new RelayCommand(_ => _openUrl(gate.Api.BaseUrl + "/pricing"));
        DismissBannerCommand = new RelayCommand(_ => { _bannerDismissed = true; RaiseBanners(); });
        BannerActionCommand = new AsyncRelayCommand(_ => OpenPortalAsync(forPlan: true));
        DownloadUpdateCommand = new RelayCommand(_ => { if (_update != null) _openUrl(_update.Url); });
        DismissUpdateCommand = new RelayCommand(_ => { _updateDismissed = true; RaiseUpdate(); });
        QuitCommand = new RelayCommand(_ => QuitRequested?.Invoke());

        // Sets the first screen from whatever state the gate is in before StartAsync runs.
        SyncFromGate();
    }

    /// <summary>The licence is enforced again as soon as playback ends.</summary>
    public Func<bool>? PlaybackActive { get; set; }

    public event Action? QuitRequested;

    public LicenceGate Gate => _gate;

    public ObservableCollection<DeviceChoice> Devices { get; } = new ObservableCollection<DeviceChoice>();

    // ----- setup -----

    public async Task StartAsync()
    {
        try
        {
            // Initialisation failures of these three exception types are swallowed. RaiseChanged
            // still tells listeners about whatever state the gate was left in.
            await _gate.InitializeAsync();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _gate.RaiseChanged();
        }

        // The view is synced once more after initialisation whether or not it failed. The update
        // check is not awaited, and its result arrives later through its own posted sync.
        _post(SyncFromGate);
        _ = CheckUpdatesAsync();
    }

    public void OnActivated()
    {
        // Activation also retries the update check, which CheckUpdatesAsync limits to once every
        // five minutes.
        _gate.NotifyActivated();
        _ = CheckUpdatesAsync();
    }

    public void NotifyPlayerClosed()
    {
        // SyncFromGate asks PlaybackActive, so a mandatory update held back during playback can
        // take over the screen on this posted sync.
        _gate.NotifyPlaybackEnded();
        _post(SyncFromGate);
    }

    // ----- state -----

    public LicenceScreen Screen
    {
        get => _screen;
        private set
        {
            // Only a real change raises the nine Is* flags again. Bindings on them therefore stay
            // in step with the single Screen value.
            if (!SetProperty(ref _screen, value)) return;
            foreach (var p in new[] { nameof(IsLocked), nameof(IsChecking), nameof(IsWelcome), nameof(IsCode),
                    nameof(IsLink), nameof(IsPicker), nameof(IsTrialUsed), nameof(IsPaywall), nameof(IsMandatoryUpdate) })
                Raise(p);
        }
    }

    public bool IsLocked => Screen != LicenceScreen.Unlocked;
    public bool IsChecking => Screen == LicenceScreen.Checking;
    public bool IsWelcome => Screen == LicenceScreen.Welcome;
    public bool IsCode => Screen == LicenceScreen.Code;
    public bool IsLink => Screen == LicenceScreen.Link;
    public bool IsPicker => Screen == LicenceScreen.DevicePicker;
    public bool IsTrialUsed => Screen == LicenceScreen.TrialUsed;
    public bool IsPaywall => Screen == LicenceScreen.Paywall;
    public bool IsMandatoryUpdate => Screen == LicenceScreen.MandatoryUpdate;

    public string Email
    {
        get => _email;
        // Editing the address clears any error and refreshes the subtitle that quotes it.
        set { if (SetProperty(ref _email, value)) { ErrorText = ""; Raise(nameof(CodeSubtitle)); } }
    }

    public string Code
    {
        get => _code;
        set
        {
            // Keeps only the first six digits. Typing "12-34 5678" stores "123456".
            var digits = new string((value ?? "").Where(char.IsDigit).Take(6).ToArray());
            if (!SetProperty(ref _code, digits))
            {
                // The stored value did not change but the incoming text had stray characters, for
                // example "123456x". Code is raised anyway so the view shows the cleaned string
                // again.
                if (value != digits) Raise(nameof(Code));
                return;
            }
            if (digits.Length > 0) ErrorText = "";
            // Reaching six digits on the Code screen starts verification at once. The Busy check
            // blocks a second submission while one is still running.
            if (digits.Length == 6 && !Busy && IsCode) _ = VerifyAsync();
        }
    }

    public bool Busy
    {
        get => _busy;
        // Refreshes Send and Resend so their can-execute state follows Busy.
        private set { if (SetProperty(ref _busy, value)) { Raise(nameof(NotBusy)); RefreshCommands(); } }
    }

    public bool NotBusy => !_busy;

    public string ErrorText
    {
        get => _error;
        private set { if (SetProperty(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _error.Length > 0;

    public string Notice
    {
        get => _notice;
        private set { if (SetProperty(ref _notice, value)) Raise(nameof(HasNotice)); }
    }

    public bool HasNotice => _notice.Length > 0;

    public string StatusText
    {
        get => _status;
        private set { if (SetProperty(ref _status, value)) Raise(nameof(HasStatus)); }
    }

    public bool HasStatus => _status.Length > 0;

    /// <summary>
    /// Quotes the trimmed address, which is the one SendCodeAsync sends.
    /// </summary>
    public string CodeSubtitle => $"We sent a 6-digit code to {_email.Trim()}. It stays valid for 15 minutes.";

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
    /// Both connectivity reasons share one title. Only the subtitle tells them apart.
    /// </summary>
    public string PaywallTitle => _gate.Reason switch
    {
        GateReason.SubscriptionEnded => "Your subscription has ended",
        GateReason.TrialEnded => "Your free trial has ended",
        GateReason.ClockChanged => "Please check your connection",
        GateReason.OfflineExpired => "Please check your connection",
        _ => "Choose a plan to continue"
    };

    public string PaywallSubtitle => _gate.Reason switch
    {
        GateReason.OfflineExpired => "Cyvofen needs to confirm your licence online. Connect to the internet and check again.",
        GateReason.ClockChanged => "This device's clock looks wrong, so Cyvofen needs to confirm your licence online. Connect to the internet and check again.",
        _ => "Pick a plan to keep watching. Your playlists and settings are safe and will be here when you return."
    };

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
        SendCodeCommand.Refresh();
        ResendCommand.Refresh();
    }

    public void SyncFromGate()
    {
        // A mandatory update takes over only when no playback is running. Otherwise the gate's
        // normal screen is kept until a later sync.
        var mandatory = _update is { Mandatory: true } && PlaybackActive?.Invoke() != true;
        switch (_gate.Current)
        {
            case GateState.Starting:
                Screen = LicenceScreen.Checking;
                break;
            case GateState.Unlocked:
                StopLink();
                // Leaving any locked screen other than MandatoryUpdate for Unlocked wipes the
                // sign-in fields, the ticket and the device list.
                if (IsLocked && Screen != LicenceScreen.MandatoryUpdate) ResetSignIn();
                Screen = mandatory ? LicenceScreen.MandatoryUpdate : LicenceScreen.Unlocked;
                break;
            case GateState.Paywall:
                StopLink();
                Screen = mandatory ? LicenceScreen.MandatoryUpdate : LicenceScreen.Paywall;
                break;
            case GateState.SignIn:
                // Sign-in is not forced back to Welcome while the user is on the code, link,
                // picker or trial-used screen, unless a mandatory update must be shown.
                if (Screen is not (LicenceScreen.Code or LicenceScreen.Link or LicenceScreen.DevicePicker or LicenceScreen.TrialUsed) || mandatory)
                {
                    // The revoked notice is set only here. ResetSignIn or a successful send clears
                    // it.
                    if (_gate.Reason == GateReason.Revoked) Notice = "This device was removed from your account.";
                    Screen = mandatory ? LicenceScreen.MandatoryUpdate : LicenceScreen.Welcome;
                }
                break;
        }

        // These texts depend on gate fields that SetProperty never sees change, so they are raised
        // on every sync.
        foreach (var p in new[] { nameof(PaywallTitle), nameof(PaywallSubtitle) }) Raise(p);
        RaiseBanners();
        RaiseAccount();
        RaiseUpdate();
    }

    private void ResetSignIn()
    {
        // This goes through the Email setter, which also clears ErrorText and raises CodeSubtitle.
        // The code is reset on its backing field so the auto-verify in the Code setter cannot
        // fire.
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
        // Stops and zeroes the countdown and clears the code. The email is kept so the user can
        // send again without retyping it.
        _resendTimer?.Stop();
        _resendRemaining = 0;
        _code = "";
        Raise(nameof(Code));
        ErrorText = "";
        StatusText = "";
        Screen = LicenceScreen.Welcome;
    }

    // ----- email flow -----

    private static bool LooksLikeEmail(string e) =>
        e.Length is >= 5 and <= 254 && e.Contains('@') && e.IndexOf('@') > 0
        && e.LastIndexOf('.') > e.IndexOf('@') + 1 && !e.Contains(' ') && !e.EndsWith('.');

    private async Task SendCodeAsync(bool resend = false)
    {
        var email = _email.Trim();
        if (!LooksLikeEmail(email)) { ErrorText = "Enter a valid email address."; return; }
        Busy = true;
        ErrorText = "";
        try
        {
            await _gate.Api.EmailStartAsync(email);
            // Only a successful request stores the trimmed address and moves to the Code screen.
            // On failure the user stays where they were and sees the server's message.
            _email = email;
            Raise(nameof(Email));
            Raise(nameof(CodeSubtitle));
            _code = "";
            Raise(nameof(Code));
            Notice = "";
            Screen = LicenceScreen.Code;
            // Every send, resends included, restarts the countdown, which keeps Resend disabled
            // for another 30 seconds.
            StartResendCountdown();
            if (resend) StatusText = "A new code is on its way.";
        }
        catch (Exception e) when (e is ApiException or ApiOfflineException)
        {
            ErrorText = e.Message;
        }
        finally
        {
            // Set in finally so that an exception type not caught here still re-enables the
            // commands.
            Busy = false;
        }
    }

    private void StartResendCountdown()
    {
        // Thirty ticks of one second each. CanResend and ResendLabel are computed from this field,
        // so they are raised here.
        _resendRemaining = 30;
        Raise(nameof(CanResend));
        Raise(nameof(ResendLabel));
        RefreshCommands();
        _resendTimer?.Start();
    }

    private void TickResend()
    {
        // The count stops at zero. Trace: 30 becomes 29 and the label reads "Resend code in 29s".
        // At zero the timer stops and the label goes back to "Resend code".
        if (_resendRemaining > 0) _resendRemaining--;
        if (_resendRemaining <= 0) _resendTimer?.Stop();
        Raise(nameof(CanResend));
        Raise(nameof(ResendLabel));
        RefreshCommands();
    }

    private async Task VerifyAsync()
    {
        // Guards both the auto-trigger from the Code setter and any repeat call.
        if (Busy || _code.Length != 6) return;
        Busy = true;
        ErrorText = "";
        StatusText = "";
        try
        {
            var result = await _gate.Api.EmailVerifyAsync(_email.Trim(), _code);
            // Busy stays true until the enrolment result is handled, so the picker or the error
            // shows up before the commands re-enable.
            await HandleEnrolAsync(result);
        }
        catch (Exception e) when (e is ApiException or ApiOfflineException)
        {
            ErrorText = e.Message;
            // A rejected code is cleared so the next six digits start a fresh attempt.
            _code = "";
            Raise(nameof(Code));
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Tap the seat to give up, then continue — no reinstallation needed (#18).</summary>
    private async Task ReplaceAsync(DeviceChoice? choice)
    {
        // Uses the ticket saved from the DeviceLimit result. The reply is handled like a first
        // enrolment, so a further device limit shows the picker again.
        if (choice == null || Busy) return;
        Busy = true;
        ErrorText = "";
        try
        {
            var result = await _gate.Api.ReplaceDeviceAsync(_pendingTicket, choice.Id);
            await HandleEnrolAsync(result);
        }
        catch (Exception e) when (e is ApiException or ApiOfflineException)
        {
            ErrorText = e.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private Task HandleEnrolAsync(EnrolResult result)
    {
        // Runs synchronously and returns a completed task. For Linked, the gate gets the token and
        // certificate, and an error shows only if the gate refuses them; moving off the lock
        // screen is left to the gate's Changed event. A kind with no case here leaves the screen
        // as it is.
        switch (result.Kind)
        {
            case EnrolKind.Linked:
                if (!_gate.AcceptEnrolment(result.DeviceToken!, result.Certificate!))
                    ErrorText = "The licence from the server could not be verified. Make sure you have the latest version of Cyvofen.";
                break;
            case EnrolKind.DeviceLimit:
                // A missing ticket becomes an empty string, and a missing device list shows an
                // empty picker.
                _pendingTicket = result.LinkTicket ?? "";
                Devices.Clear();
                foreach (var d in result.Devices ?? Array.Empty<DeviceSummary>())
                    Devices.Add(new DeviceChoice(d));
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

    // ----- device linking -----

    private void StartLink()
    {
        // Any running link loop is cancelled first, so only one poll loop owns _linkCts at a time.
        StopLink();
        _linkCts = new CancellationTokenSource();
        ErrorText = "";
        StatusText = "Getting a code…";
        LinkCode = "";
        LinkQr = null;
        Screen = LicenceScreen.Link;
        // Not awaited. The loop reports back only through post and stops only through the token.
        _ = RunLinkAsync(_linkCts.Token);
    }

    private void StopLink()
    {
        // Cancels without disposing, and ignores a source that was already disposed.
        var cts = _linkCts;
        _linkCts = null;
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task RunLinkAsync(CancellationToken ct)
    {
        LinkStart start;
        DateTimeOffset deadline;
        try
        {
            // Any failure to start the link is shown as status text and ends the loop, while the
            // Link screen stays up.
            start = await _gate.Api.LinkStartAsync();
            // The expiry is measured on the gate's clock, the same clock the loop condition uses.
            deadline = _gate.Now.AddSeconds(start.ExpiresIn);
        }
        catch (Exception e)
        {
            _post(() => StatusText = e.Message);
            return;
        }

        // If the server gives no verify URL, the API base URL plus /verify is used. The QR encodes
        // that address with the dashes removed from the code, so a code "AB12-CD34" gives
        // "?c=AB12CD34".
        var shortUrl = start.VerifyUrl ?? _gate.Api.BaseUrl + "/verify";
        var qr = QrMatrix.Create("https://" + shortUrl + "?c=" + start.Code.Replace("-", ""));
        _post(() =>
        {
            LinkCode = start.Code;
            LinkUrl = shortUrl;
            LinkQr = qr;
            StatusText = "Waiting for you to approve this device…";
        });

        // Waits at least two seconds between polls even if the server asks for less. A requested 5
        // is used as it is.
        var interval = TimeSpan.FromSeconds(Math.Max(2, start.Interval));
        // The loop ends on cancellation or once the gate clock passes the deadline. When the
        // deadline passes nothing more is posted, so the last status text stays on screen.
        while (!ct.IsCancellationRequested && _gate.Now < deadline)
        {
            try
            {
                // Cancelling the wait, as StopLink does, ends the loop quietly.
                await Task.Delay(interval, ct);
            }
            catch (TaskCanceledException) { return; }

            LinkPoll poll;
            try
            {
                poll = await _gate.Api.LinkPollAsync(start.PollToken);
            }
            catch
            {
                // Any polling error is retried on the next interval until the deadline.
                continue;
            }

            // Any status other than these two keeps the loop polling.
            switch (poll.Status)
            {
                case "approved":
                    // Acceptance runs on the loop's thread. Only the failure message and the
                    // return to Welcome are posted, and success relies on the gate's own change
                    // notification.
                    var accepted = _gate.AcceptEnrolment(poll.DeviceToken!, poll.Certificate!);
                    _post(() =>
                    {
                        if (!accepted)
                        {
                            ErrorText = "The licence from the server could not be verified. Make sure you have the latest version of Cyvofen.";
                            GoWelcome();
                        }
                    });
                    return;
                case "declined":
                    _post(() =>
                    {
                        GoWelcome();
                        // Set after GoWelcome, which clears ErrorText, so the decline reason stays
                        // visible.
                        ErrorText = poll.Message ?? "The request was declined.";
                    });
                    return;
            }
        }
    }

    // ----- plan portal -----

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
        catch (ApiException e) when (e.Error == "revoked")
        {
            // A revoked device triggers a gate refresh instead of showing an error. The screen
            // then follows whatever the gate reports.
            await _gate.RefreshAsync();
        }
        catch (Exception e) when (e is ApiException or ApiOfflineException or InvalidOperationException)
        {
            ErrorText = e.Message;
        }

        // Raised again even when unchanged, for the paywall and unlocked views that show the
        // status.
        if (IsPaywall || Screen == LicenceScreen.Unlocked) Raise(nameof(StatusText));
    }

    private async Task CheckAgainAsync()
    {
        ErrorText = "";
        StatusText = "Checking…";
        var outcome = await _gate.RefreshAsync();
        StatusText = "";
        // Outcomes other than these two need no text here. The posted SyncFromGate changes the
        // screen if the gate unlocked.
        switch (outcome)
        {
            case RefreshOutcome.StillInactive:
                // When no active plan is reported, a gate that is already unlocked gets no
                // message.
                if (_gate.Current != GateState.Unlocked) StatusText = "No active plan yet. Payments can take a minute to appear.";
                break;
            case RefreshOutcome.Failed:
                ErrorText = _gate.LastRefreshError ?? "Couldn't reach the server.";
                break;
        }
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
            if (!told) Notice = "Signed out on this device. We couldn't reach the server, so remove it from your account on the website if you need the slot back.";
        });
    }

    // ----- lapsed-state banner (dismissible, not on the paywall itself) -----

    public bool HasLicenceBanner => !_bannerDismissed && Screen == LicenceScreen.Unlocked && BannerKind != "";

    /// <summary>past_due / trial; empty when there is nothing worth saying.</summary>
    public string BannerKind
    {
        get
        {
            // A banner appears only when the gate is unlocked and has a payload. past_due always
            // qualifies. A trial qualifies from two days left down to zero, and a trial with no
            // end date does not.
            var p = _gate.Payload;
            if (p == null || _gate.Current != GateState.Unlocked) return "";
            if (p.Status == "past_due") return "past_due";
            if (p.Status == "trial")
            {
                var left = DaysLeft(p);
                if (left is >= 0 and <= 2) return "trial";
            }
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
            if (p == null) return "";
            if (p.Status == "past_due")
                return "Your last payment didn't go through. We'll retry shortly — update your payment details to avoid interruption.";
            var left = DaysLeft(p);
            // Trace: 0 shows "Your free trial ends today.", 1 the singular text, and 2 "Trial ends
            // in 2 days.". This text does not check Status, so the banner is hidden for other
            // statuses by BannerKind.
            return left switch
            {
                null => "",
                0 => "Your free trial ends today.",
                1 => "Trial ends in 1 day.",
                _ => $"Trial ends in {left} days."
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
        // All five values come from the gate's payload or from dismissal, so they are raised
        // together.
        foreach (var p in new[] { nameof(HasLicenceBanner), nameof(BannerKind), nameof(BannerText), nameof(BannerAction), nameof(BannerIsWarning) })
            Raise(p);
    }

    // ----- account tab -----

    public bool HasAccount => _gate.Payload != null && _gate.Current is GateState.Unlocked or GateState.Paywall;
    /// <summary>
    /// A missing or empty email shows a dash.
    /// </summary>
    public string AccountEmail => _gate.Payload?.Email is { Length: > 0 } e ? e : "—";

    /// <summary>
    /// A trial status takes priority over the plan name. An unrecognised plan string is shown as it
    /// comes.
    /// </summary>
    public string AccountPlan => _gate.Payload is { } p
        ? p.Status == "trial" ? "Free trial" : p.Plan switch
        {
            "monthly" => "Monthly",
            "yearly" => "Yearly",
            "lifetime" => "Lifetime",
            "comp" => "Complimentary",
            var other => other
        }
        : "—";

    public string AccountStatus
    {
        get
        {
            // Shows the day, the full month name and the year, in local time and the current
            // culture.
            string Date(DateTimeOffset d) => d.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture);
            if (_gate.Payload is not { } p) return "—";
            // Statuses that have an end date show it. An unrecognised status is shown as it comes.
            return p.Status switch
            {
                "trial" when p.AccessUntil is { } u => "Trial ends " + Date(u),
                "trial" => "Free trial",
                "active" when p.AccessUntil is { } u => "Active — current period ends " + Date(u),
                "active" => "Active",
                "past_due" => "Payment issue — we're retrying your card",
                "lifetime" => "Lifetime — never expires",
                "comp" when p.AccessUntil is { } u => "Complimentary until " + Date(u),
                "comp" => "Complimentary — no end date",
                "expired" => "Expired",
                var other => other
            };
        }
    }

    public string AccountDevice => _gate.Device.DeviceName;

    /// <summary>
    /// The payload's IssuedAt is shown as the last time the licence was confirmed.
    /// </summary>
    public string AccountChecked => _gate.Payload is { } p
        ? $"Licence last confirmed {p.IssuedAt.ToLocalTime():d MMM yyyy, HH:mm}"
        : "";

    private void RaiseAccount()
    {
        foreach (var p in new[] { nameof(HasAccount), nameof(AccountEmail), nameof(AccountPlan), nameof(AccountStatus), nameof(AccountDevice), nameof(AccountChecked) })
            Raise(p);
    }

    // ----- updates -----

    public async Task CheckUpdatesAsync()
    {
        // Allows at most one attempt per five minutes of gate time. The timestamp is taken before
        // the await, so callers inside the window skip the check even if this attempt fails.
        if (_gate.Now - _lastUpdateCheckAttempt < TimeSpan.FromMinutes(5)) return;
        _lastUpdateCheckAttempt = _gate.Now;
        var update = await _updates.CheckAsync();
        // A null result leaves any update found earlier in place.
        if (update == null) return;
        _update = update;
        _post(() => SyncFromGate());
    }

    /// <summary>
    /// A mandatory update never shows this dismissible banner. It takes over the screen through
    /// SyncFromGate instead.
    /// </summary>
    public bool HasUpdate => _update is { Mandatory: false } && !_updateDismissed;

    public string UpdateText => _update != null ? $"Update available — Cyvofen {_update.Version} is ready to download." : "";

    /// <summary>
    /// The outer Trim removes the trailing space left when there are no notes.
    /// </summary>
    public string MandatoryUpdateText => _update != null
        ? ($"Cyvofen {_update.Version} is required to continue. {(_update.Notes ?? "").Trim()}".Trim())
        : "";

    private void RaiseUpdate()
    {
        foreach (var p in new[] { nameof(HasUpdate), nameof(UpdateText), nameof(MandatoryUpdateText) })
            Raise(p);
    }

    internal void PreviewUpdate(UpdateInfo info)
    {
        // The Preview methods write state directly and bypass the API. PreviewUpdate still routes
        // through SyncFromGate, so the gate's current state decides the screen.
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
        LinkQr = QrMatrix.Create("https://" + url + "?c=" + code.Replace("-", ""));
        StatusText = "Waiting for you to approve this device…";
        Screen = LicenceScreen.Link;
    }

    public void Dispose()
    {
        // The gate is disposed here as well, so its lifetime ends with this view model.
        _linkCts?.Cancel();
        _resendTimer?.Stop();
        _gate.Dispose();
    }
}
