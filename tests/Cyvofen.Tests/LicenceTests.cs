/*
 * Builds LicenceGate over a folder of its own per test and drives LicenceViewModel screen by
 * screen (welcome, code, link, trial used and update), waiting on its flags because every server
 * call is asynchronous. A second licence server, started with short link lifetimes and an update
 * file the tests write, controls the expiry and update answers. Screens that need a verified
 * certificate are reached through the view model's Preview methods, with MainWindow showing the
 * overlay. The last part calls GateRules.Decide over a table of payloads and clock readings, and
 * checks that certificate verification turns down malformed and unsigned input.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Cyvofen.Windows;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Licensing;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using Xunit;

namespace Cyvofen.Tests;

// The licence gate as the program joins it (LicenceGate, LicenceViewModel, MainWindow) against the stand-in of
// stubs/licence, which always refuses; then the gate's rules and the certificate check.
public sealed class LicenceTests
{
    /// <summary>
    /// The update tests write this file before the second server is asked and delete it afterwards.
    /// </summary>
    private static readonly string Updates = Path.Combine(TestData.Root, "updates.json");

    // A second stand-in whose link codes expire after 3 s and whose update data the tests write.
    private static readonly Lazy<Task<string>> Options =
        new(() => StandIns.StartAsync("licence", "/pricing", "--link-ttl", "3", "--reject-after", "1000", "--updates", Updates));

    // LicenceGate.CreateDefault's join, with the state in a folder of the test's own.
    private static LicenceGate Gate(string url)
    {
        var directory = Path.Combine(TestData.Root, "licence-" + Guid.NewGuid().ToString("N"));
        var identity = new DeviceIdentity(directory);
        // Identity, API client and secret store all share the same folder, so a fresh gate starts
        // with no stored certificate.
        return new LicenceGate(identity, new LicenceApi(url, identity), new PlatformSecretStore(directory), LicenceConfig.PublicKey, directory);
    }

    /// <summary>
    /// Uses the default server unless a URL is given, then waits past the startup check to the
    /// welcome screen where every flow begins.
    /// </summary>
    private static async Task<LicenceViewModel> StartedAsync(string? url = null)
    {
        var model = new LicenceViewModel(Gate(url ?? await StandIns.LicenceAsync()));
        await model.StartAsync();
        await StandIns.Until(() => model.IsWelcome);
        return model;
    }

    private static MainWindowViewModel Shell(LicenceGate? gate = null) => StandIns.Shell(licence: gate);

    /// <summary>
    /// Runs the action with the recording browser in place and waits for its first opening; the URL
    /// only has to be among what was recorded.
    /// </summary>
    private static async Task OpensInBrowserAsync(Action action, string url) =>
        Assert.Contains(url, await StandIns.WithBrowser(StandIns.Recorder, file => { action(); return StandIns.Opened(file, 1); }));

    /// <summary>
    /// Fills the email and sends the code, returning once the code screen shows; an email the model
    /// refuses would leave this waiting.
    /// </summary>
    private static async Task ToCodeAsync(LicenceViewModel model, string email = "viewer@example.com")
    {
        model.Email = email;
        model.SendCodeCommand.Execute(null);
        await StandIns.Until(() => model.IsCode);
    }

    [AvaloniaFact]
    public async Task StartChecksThenWelcomesWithTheAppBehindLockedAndKeysIgnored()
    {
        // The variable points at the test server only while the shell is built and is restored in
        // finally, so no other test sees it.
        var api = Environment.GetEnvironmentVariable("CYVOFEN_LICENCE_API");
        Environment.SetEnvironmentVariable("CYVOFEN_LICENCE_API", await StandIns.LicenceAsync());
        MainWindowViewModel shell;
        try { shell = Shell(); }
        finally { Environment.SetEnvironmentVariable("CYVOFEN_LICENCE_API", api); }
        var window = new MainWindow { DataContext = shell };
        // The checking state is already set before the window shows.
        Assert.True(shell.Licence.IsChecking);

        window.Show();
        await StandIns.Until(() => shell.Licence.IsWelcome);
        var root = (Grid)window.Content!;
        // The root grid's first child is the app; while the gate is up it is disabled, and the
        // overlay on top puts focus on its email box.
        Assert.False(root.Children[0].IsEffectivelyEnabled);
        var overlay = window.GetVisualDescendants().OfType<LicenceOverlayView>().Single();
        Assert.True(overlay.IsEffectivelyVisible);
        await StandIns.Until(() => window.FocusManager?.GetFocusedElement() == overlay.FindControl<TextBox>("EmailBox"));

        // A bubbling handler on the window records every key that gets through. All four arrive,
        // yet none changes the page or the sidebar, raises an exit or opens its confirmation, so
        // shortcuts do nothing while the gate is locked.
        var passed = new List<Key>();
        window.AddHandler(InputElement.KeyDownEvent, (_, e) => passed.Add(e.Key), RoutingStrategies.Bubble);
        var exits = 0;
        shell.ExitRequested += (_, _) => exits++;
        var (page, sidebar) = (shell.CurrentPage, shell.IsSidebarExpanded);
        window.KeyPressQwerty(PhysicalKey.O, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal(new[] { Key.O, Key.B, Key.F, Key.Escape }, passed);
        Assert.Equal((page, sidebar), (shell.CurrentPage, shell.IsSidebarExpanded));
        Assert.Equal(0, exits);
        Assert.False(shell.ExitConfirmationVisible);
        Assert.True(shell.Licence.IsWelcome);
        window.Close();
    }

    [AvaloniaFact]
    public async Task WelcomeRefusesBadEmailsSendsTheCodeResendsAfterTheCountdownAndTakesAnotherEmail()
    {
        var model = await StartedAsync();
        // An empty address and one with no dot after the @ are both refused in place: the error
        // shows and the welcome screen stays.
        foreach (var email in new[] { "", "viewer@example" })
        {
            model.Email = email;
            model.SendCodeCommand.Execute(null);
            Assert.Equal("Enter a valid email address.", model.ErrorText);
            Assert.True(model.IsWelcome);
        }

        // The spaces around the address are trimmed, as the subtitle shows.
        await ToCodeAsync(model, " viewer@example.com ");
        Assert.Equal("We sent a 6-digit code to viewer@example.com. It stays valid for 15 minutes.", model.CodeSubtitle);
        // Resend unlocks after a 30-second countdown, so this wait allows 40 s.
        Assert.Equal("Resend code in 30s", model.ResendLabel);
        Assert.False(model.ResendCommand.CanExecute(null));
        await StandIns.Until(() => model.ResendCommand.CanExecute(null), TimeSpan.FromSeconds(40));
        Assert.Equal("Resend code", model.ResendLabel);
        // A resend stays on the code screen and starts the countdown again, so CanResend is false
        // once more.
        model.ResendCommand.Execute(null);
        await StandIns.Until(() => model.StatusText == "A new code is on its way.");
        Assert.True(model.IsCode);
        Assert.False(model.CanResend);

        // Back returns to the email entry, and a second address gets a code screen of its own.
        model.BackToWelcomeCommand.Execute(null);
        Assert.True(model.IsWelcome);
        await ToCodeAsync(model, "other@example.com");
        Assert.Contains("other@example.com", model.CodeSubtitle);
        model.Dispose();
    }

    [AvaloniaFact]
    public async Task CodeIsVerifiedOnTheSixthDigitAndTheRefusalShown()
    {
        var model = await StartedAsync();
        await ToCodeAsync(model);
        // Non-digits are stripped as the code is entered, leaving five digits; the half-second
        // pause shows that five digits submit nothing, while the sixth submits at once.
        model.Code = "12a34-5";
        Assert.Equal("12345", model.Code);
        await Task.Delay(500);
        Assert.True(model.IsCode);
        model.Code = "123456";
        // With this server, checking a full code ends on the trial-used screen.
        await StandIns.Until(() => model.IsTrialUsed);

        // A code for an email the server sent nothing to: its message, and the code cleared.
        model.BackToWelcomeCommand.Execute(null);
        await ToCodeAsync(model);
        // Changing Email after reaching the code screen sends the check for an address that was
        // never sent a code; the refusal clears the code and keeps the code screen.
        model.Email = "nobody@example.com";
        model.Code = "654321";
        await StandIns.Until(() => model.HasError);
        Assert.Equal("That code has expired or was never sent. Request a new one.", model.ErrorText);
        Assert.Equal("", model.Code);
        Assert.True(model.IsCode);
        model.Dispose();
    }

    [AvaloniaFact]
    public async Task LinkShowsTheQrCodeAndUrlThenEndsRejectedOrExpired()
    {
        var model = await StartedAsync();
        // The link screen shows a code of four capitals, a dash and four digits, a link address
        // made of the server's host and port plus /link, and its QR image.
        model.UseOtherDeviceCommand.Execute(null);
        Assert.True(model.IsLink);
        await StandIns.Until(() => model.LinkCode != "");
        Assert.Matches("^[A-Z]{4}-[0-9]{4}$", model.LinkCode);
        Assert.Equal(new Uri(await StandIns.LicenceAsync()).Authority + "/link", model.LinkUrl);
        Assert.NotNull(model.LinkQr);
        Assert.Equal("Waiting for you to approve this device…", model.StatusText);
        // This server approves no device, so the wait ends back on welcome with the refusal.
        await StandIns.Until(() => model.IsWelcome);
        Assert.Equal("This device was not approved: the licence server approves no devices.", model.ErrorText);
        model.Dispose();

        // On the server with the short link lifetime the code expires first, which gives the
        // expiry message instead.
        model = await StartedAsync(await Options.Value);
        model.UseOtherDeviceCommand.Execute(null);
        await StandIns.Until(() => model.IsWelcome);
        Assert.Equal("This code has expired. Request a new one.", model.ErrorText);
        model.Dispose();
    }

    [AvaloniaFact]
    public async Task TrialUsedChoosePlanOpensThePricingPageAndBackReturns()
    {
        var model = await StartedAsync();
        await ToCodeAsync(model);
        // Six digits submit at once; on the trial-used screen the pricing link and its QR point at
        // the server's pricing page.
        model.Code = "000000";
        await StandIns.Until(() => model.IsTrialUsed);
        Assert.Equal(await StandIns.LicenceAsync() + "/pricing", model.PricingUrl);
        Assert.NotNull(model.PricingQr);
        await OpensInBrowserAsync(() => model.OpenPricingCommand.Execute(null), model.PricingUrl);
        model.BackToWelcomeCommand.Execute(null);
        Assert.True(model.IsWelcome);
        model.Dispose();
    }

    [AvaloniaFact]
    public async Task UpdateCheckAtStartShowsTheBannerAndOnActivationTheMandatoryScreenThatQuits()
    {
        var url = await Options.Value;
        // The file is written before the model starts because the update check runs at start; it
        // shows a banner, and Download opens the server's download path with the version.
        File.WriteAllText(Updates, """{ "version": "99.0.0" }""");
        var model = await StartedAsync(url);
        await StandIns.Until(() => model.HasUpdate);
        Assert.Equal("Update available — Cyvofen 99.0.0 is ready to download.", model.UpdateText);
        await OpensInBrowserAsync(() => model.DownloadUpdateCommand.Execute(null), url + "/download?v=99.0.0");
        // Dismissing hides the banner and leaves the welcome screen as it was.
        model.DismissUpdateCommand.Execute(null);
        Assert.False(model.HasUpdate);
        Assert.True(model.IsWelcome);
        model.Dispose();

        // A mandatory update comes through OnActivated rather than as a banner: HasUpdate stays
        // false, the mandatory screen joins the version and the notes, and Quit closes the main
        // window.
        File.WriteAllText(Updates, """{ "version": "99.0.1", "mandatory": true, "notes": "Security fixes." }""");
        var shell = Shell(Gate(url));
        shell.Licence.OnActivated();
        var window = new MainWindow { DataContext = shell };
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();
        await StandIns.Until(() => shell.Licence.IsMandatoryUpdate);
        Assert.Equal("Cyvofen 99.0.1 is required to continue. Security fixes.", shell.Licence.MandatoryUpdateText);
        Assert.False(shell.Licence.HasUpdate);
        await OpensInBrowserAsync(() => shell.Licence.DownloadUpdateCommand.Execute(null), url + "/download?v=99.0.1");
        shell.Licence.QuitCommand.Execute(null);
        await StandIns.Until(() => closed);
        // Deleting the file means later users of the shared server see no update.
        File.Delete(Updates);
    }

    // The device picker, the paywall and the unlocked state need a certificate that verifies; their views run
    // through the view model's preview hooks.
    [AvaloniaFact]
    public async Task PreviewedPickerPaywallAndUnlockedStatesShowTheirViews()
    {
        var shell = Shell(Gate(await StandIns.LicenceAsync()));
        var window = new MainWindow { DataContext = shell };
        window.Show();
        var model = shell.Licence;
        await StandIns.Until(() => model.IsWelcome);
        var overlay = window.GetVisualDescendants().OfType<LicenceOverlayView>().Single();

        // Two previewed devices, one with no name, become DeviceList rows whose buttons all bind
        // ChooseDeviceCommand. The platform key becomes a display name, an empty last-seen reads
        // "never seen", and the empty name becomes "Unnamed device".
        model.PreviewDevices(new[]
        {
            new DeviceSummary("d1", "Living room TV", "android-tv", ""),
            new DeviceSummary("d2", "", "macos", ""),
        });
        window.UpdateLayout();
        var rows = overlay.FindControl<ItemsControl>("DeviceList")!.GetVisualDescendants().OfType<Button>().ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, row => Assert.Same(model.ChooseDeviceCommand, row.Command));
        Assert.Equal(new[] { "Living room TV", "Android TV · never seen", "Remove and use this device" },
            rows[0].GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal("Unnamed device", ((DeviceChoice)rows[1].CommandParameter!).Name);
        // Choosing a device with no sign-in behind the preview fails, and the error keeps the
        // picker up.
        rows[0].Command!.Execute(rows[0].CommandParameter);
        await StandIns.Until(() => model.HasError);
        Assert.Equal("This device list is no longer valid. Sign in again.", model.ErrorText);
        Assert.True(model.IsPicker);

        model.PreviewScreen(LicenceScreen.Paywall);
        window.UpdateLayout();
        // Each plan card is a Border with the surface class; joining its visible texts gives the
        // name, an optional badge, the price and the period.
        var cards = overlay.FindControl<ItemsControl>("PlanList")!.GetVisualDescendants().OfType<Border>()
            .Where(b => b.Classes.Contains("surface")).ToList();
        Assert.Equal(new[] { "Monthly£1.99per month", "YearlyBest value£14.99per year", "Lifetime£49.99one-off" },
            cards.Select(c => string.Concat(c.GetVisualDescendants().OfType<TextBlock>()
                .Where(t => t.IsEffectivelyVisible).Select(t => t.Text))));
        Assert.Equal("Choose a plan to continue", model.PaywallTitle);
        // Choosing a plan needs a signed-in account, so here it only sets the error.
        model.ChoosePlanCommand.Execute(null);
        Assert.Equal("Not signed in.", model.ErrorText);

        // A previewed update shows as a banner on the welcome screen; previewing no screen then
        // enables the app and hides the overlay.
        model.PreviewUpdate(new UpdateInfo("99.0.0", "https://example.invalid/u", "", 0, "", false));
        await StandIns.Until(() => model.HasUpdate && model.IsWelcome);
        model.PreviewScreen(LicenceScreen.None);
        var root = (Grid)window.Content!;
        Assert.True(root.Children[0].IsEffectivelyEnabled);
        Assert.False(overlay.IsEffectivelyVisible);
        window.Close();
    }

    // ----- The gate's rules and the certificate check ---------------------------

    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every payload is issued a day before Now. checkAfter, offlineUntil and accessUntil are hours
    /// from Now, and a null accessUntil leaves the end of access unset, as in the lifetime row. The
    /// defaults are 24, 72 and 240 hours for device "dev".
    /// </summary>
    private static LicencePayload Payload(string status = "active", string plan = "monthly", double checkAfter = 24,
        double offlineUntil = 72, double? accessUntil = 240, string device = "dev") =>
        new(device, status, plan, "viewer@example.com", Now.AddDays(-1), Now.AddHours(checkAfter),
            Now.AddHours(offlineUntil), accessUntil is { } a ? Now.AddHours(a) : null);

    /// <summary>
    /// Each row holds a label, the payload or none, two clock readings in hours from Now and the
    /// expected decision. Rows with device "dev" pass against the gate's "DEV", so the device match
    /// ignores case, while "other" counts as having no certificate. A reading 2 hours after Now is
    /// a clock change, but 0.5 hours on both readings is tolerated.
    /// </summary>
    public static TheoryData<string, LicencePayload?, double?, double?, GateDecision> Rules => new()
    {
        { "no certificate", null, null, null, new(GateState.SignIn, GateReason.NoCertificate, false) },
        { "another device's", Payload(device: "other"), null, null, new(GateState.SignIn, GateReason.NoCertificate, false) },
        { "revoked", Payload("revoked"), null, null, new(GateState.SignIn, GateReason.Revoked, false, true) },
        { "issued after now", Payload(), 2, null, new(GateState.Paywall, GateReason.ClockChanged, true) },
        { "seen after now", Payload(), null, 2, new(GateState.Paywall, GateReason.ClockChanged, true) },
        { "usable, clock within the slack", Payload(), 0.5, 0.5, new(GateState.Unlocked, GateReason.None, false) },
        { "lifetime, refresh due", Payload("lifetime", "lifetime", -1, accessUntil: null), null, null, new(GateState.Unlocked, GateReason.None, true) },
        { "offline expired", Payload(offlineUntil: -1), null, null, new(GateState.Paywall, GateReason.OfflineExpired, true) },
        { "trial ended", Payload("trial", "trial", accessUntil: -1), null, null, new(GateState.Paywall, GateReason.TrialEnded, true) },
        { "subscription ended", Payload(accessUntil: -1), null, null, new(GateState.Paywall, GateReason.SubscriptionEnded, true) },
        { "status not usable", Payload("expired"), null, null, new(GateState.Paywall, GateReason.SubscriptionEnded, true) },
    };

    /// <summary>
    /// A reading left null becomes 48 hours before Now, so no row has a reading in the future
    /// unless it sets one.
    /// </summary>
    [Theory]
    [MemberData(nameof(Rules))]
    public void GateRulesDecide(string _, LicencePayload? payload, double? issuedSeen, double? nowSeen, GateDecision expected) =>
        Assert.Equal(expected, GateRules.Decide(payload, "DEV", Now, Now.AddHours(issuedSeen ?? -48), Now.AddHours(nowSeen ?? -48)));

    /// <summary>
    /// Encodes text as unpadded base64url: standard base64 with the trailing '=' removed and '+'
    /// and '/' swapped for '-' and '_'. For example "{}" encodes to "e30=" and comes out as "e30".
    /// </summary>
    private static string Part(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void NoMalformedOrUnsignedCertificateVerifiesNorOpensTheGate()
    {
        var gate = Gate("http://127.0.0.1:9");
        // The payload names this gate's own device and has times far in the future, so only the
        // signature stands between it and an unlocked gate.
        var payload = Part($$"""{"device_id":"{{gate.Device.DeviceId}}","status":"lifetime","plan":"lifetime","issued_at":"2026-01-01T00:00:00Z","check_after":"2099-01-01T00:00:00Z","offline_until":"2099-01-01T00:00:00Z"}""");
        var signature = Part(new string('x', 64));
        // Each candidate is broken in one way: empty, no dot, no signature part, no payload part,
        // two signatures, a payload that is not base64url, or an empty JSON object. One is a
        // well-formed pair whose signature is 64 filler bytes. None of them verifies.
        foreach (var certificate in new[] { "", "garbage", payload, payload + ".", "." + signature, payload + "." + signature,
                     payload + "." + signature + "." + signature, "%%%." + signature, Part("{}") + "." + signature })
            Assert.Null(LicenceCertificate.Verify(certificate, LicenceConfig.PublicKey));
        Assert.Empty(LicenceConfig.PublicKey);

        // Enrolling with the unsigned certificate is refused, stores no payload and leaves the
        // gate short of unlocked.
        Assert.False(gate.AcceptEnrolment("token", payload + "." + signature));
        Assert.Null(gate.Payload);
        Assert.NotEqual(GateState.Unlocked, gate.Current);
    }
}
