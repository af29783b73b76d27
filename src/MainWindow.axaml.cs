/*
 * Hosts the main window's platform glue: it syncs page animations and fullscreen state with
 * settings and the view model, fades the player controls in and out, routes keys, runs a two-pass
 * close and opens a command-line file at startup. A 200 ms timer polls a pointer monitor. Avalonia
 * pointer events and player keys also stamp the activity time, and the controls hide once the
 * on-screen timeout passes. Keys tunnel through HandleKeyDown before focused controls see them,
 * and Escape bubbles to HandleEscape only if no page consumed it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;

namespace Cyvofen.Windows;

/// <summary>
/// Layout is owned by XAML. Player mechanics (chrome fade, pointer monitoring,
/// keyboard dispatch, picker plumbing) stay here because they are platform glue.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the keys whose key-down the player consumed, so the matching key-up can be swallowed
    /// too; a set keeps auto-repeated key-downs from piling up.
    /// </summary>
    readonly HashSet<Key> _handledPlaybackKeys = new();
    readonly PointerMonitor _pointer = new();
    /// <summary>
    /// Controls hide once the on-screen timeout has passed since this time.
    /// </summary>
    DateTime _lastControlsActivity = DateTime.UtcNow;
    /// <summary>
    /// Set only after shutdown preparation succeeds, so the second Close call passes through
    /// Closing without being cancelled again.
    /// </summary>
    bool _closeApproved;
    readonly DispatcherTimer _controlsTimer;
    (PixelPoint Position, uint Buttons)? _lastPointer;
    /// <summary>
    /// Holds whether the player was visible at the previous tick; the first visible tick always
    /// shows the controls.
    /// </summary>
    bool _wasPlaying;
    /// <summary>
    /// An Avalonia move event at an unchanged screen position does not count as activity.
    /// </summary>
    PixelPoint? _lastAvaloniaPointer;

    public MainWindow()
    {
        InitializeComponent();
        NavList.ItemTemplate = SecondaryNavList.ItemTemplate = NavItemTemplate;
        NavList.ItemsPanel = SecondaryNavList.ItemsPanel = NavItemsPanelTemplate;
        ToastList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ToastItem>((_, _) => BuildToastView());
        // The transition from XAML is kept so it can be restored when animations are turned back
        // on, since null disables it.
        var pageTransition = PageHost.PageTransition;
        void ApplyAnimationSetting() =>
            PageHost.PageTransition = AppSettings.Current.AnimationsEnabled ? pageTransition : null;
        ApplyAnimationSetting();
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            // A null or empty property name means every property may have changed.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(AppSettings.AnimationsEnabled))
                ApplyAnimationSetting();
        };
        // Avalonia's pointer-move events are the portable fallback.
        AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            var position = this.PointToScreen(e.GetPosition(this));
            if (_lastAvaloniaPointer != position)
                ShowPlaybackControls();
            _lastAvaloniaPointer = position;
        }, RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerPressedEvent, (_, _) => ShowPlaybackControls(),
            RoutingStrategies.Tunnel);
        PropertyChanged += (_, e) =>
        {
            // Keeps the view model's fullscreen flag matching the window state, whatever changed
            // it.
            if (e.Property == WindowStateProperty && DataContext is MainWindowViewModel model)
                model.IsPlayerFullscreen = WindowState == WindowState.FullScreen;
        };

        // This poll is the only place controls are hidden by timeout.
        _controlsTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) => UpdatePlaybackControls());
        _controlsTimer.Start();
        // Tunnelling lets shortcuts and player keys win over the focused control, while Escape
        // bubbles so a page can use it first.
        AddHandler(KeyDownEvent, HandleKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, HandleEscape, RoutingStrategies.Bubble);
        AddHandler(KeyUpEvent, (_, e) =>
        {
            // Remove returns true only for keys whose key-down was consumed.
            if (_handledPlaybackKeys.Remove(e.Key))
                e.Handled = true;
        }, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainWindowViewModel model)
                return;
            model.ExitRequested += (_, _) => Close();
            model.FullscreenToggleRequested += ToggleFullscreen;
            model.IsPlayerFullscreen = WindowState == WindowState.FullScreen;
        };
        Closing += async (_, e) =>
        {
            if (_closeApproved || DataContext is not MainWindowViewModel model)
                return;
            // The handler returns to its caller at the first await, so the close must be cancelled
            // before then; Close is called again once the view model is ready.
            e.Cancel = true;
            try
            {
                await model.PrepareShutdownAsync();
                // Player surfaces let go of the media player before the window closes.
                foreach (var surface in PlayerSurfaceHost.GetVisualDescendants().OfType<PlayerSurfaceView>())
                    surface.DetachMediaPlayer();
                _closeApproved = true;
                Close();
            }
            catch
            {
                // _closeApproved stays false, so the next close attempt runs the whole sequence
                // again.
                Title = "Cyvofen — playback is still stopping; try closing again shortly";
            }
        };
        Activated += (_, _) => (DataContext as MainWindowViewModel)?.Licence.OnActivated();
        Closed += (_, _) =>
        {
            _controlsTimer.Stop();
            _pointer.Dispose();
            (DataContext as MainWindowViewModel)?.Dispose();
        };
        Opened += (_, _) =>
        {
            FitToScreen();
            if (DataContext is MainWindowViewModel model)
                model.Licence.StartAsync();
            (DataContext as MainWindowViewModel)?.NavigateToStartPage();
            // Only the first argument after the executable that names an existing file is opened.
            var argument = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(File.Exists);
            if (DataContext is MainWindowViewModel starting)
            {
                // The licence check has only started here: show a player preview or open the file once the gate
                // unlocks (the player's controls are a window of their own, which would stand above the gate).
                void OpenWhenUnlocked(object? _, System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (starting.Licence.IsLocked) return;
                    starting.Licence.PropertyChanged -= OpenWhenUnlocked;
                    TestAutomation.AttachIfRequested(this, starting);
                    if (argument != null)
                        OpenLocal(argument);
                }
                starting.Licence.PropertyChanged += OpenWhenUnlocked;
                // A direct first call opens the file now if already unlocked; otherwise the
                // handler waits for an unlocked notification and removes itself.
                OpenWhenUnlocked(null, new(nameof(LicenceViewModel.IsLocked)));
            }
        };
    }

    /// <summary>
    /// Centre a normal window in its monitor's working area, or maximize it
    /// when it does not fit.
    /// </summary>
    void FitToScreen()
    {
        if (WindowState != WindowState.Normal)
            return;
        // Falls back to the primary screen.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return;

        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // The size is scaled to pixels to compare with the working area: 1280×720 at scale 1.5 is
        // 1920×1080, which does not fit a 1920×1040 area, so the window is maximized.
        if (Width * scale > area.Width || Height * scale > area.Height)
        {
            WindowState = WindowState.Maximized;
            return;
        }

        // For example, a 1200-wide window at scale 1 in a 2560-wide area at X 0 goes to X 680.
        Position = new PixelPoint(
            area.X + (int)((area.Width - Width * scale) / 2),
            area.Y + (int)((area.Height - Height * scale) / 2));
    }

    internal void ShowPlaybackControls()
    {
        _lastControlsActivity = DateTime.UtcNow;
        if (DataContext is MainWindowViewModel model)
            model.PlayerControlsVisible = true;
    }

    void UpdatePlaybackControls()
    {
        if (DataContext is not MainWindowViewModel model)
            return;
        var pointer = _pointer.Read();
        if (model.IsPlayerVisible)
        {
            // Controls stay up on the first tick after the player appears and whenever the player
            // holds them.
            if (!_wasPlaying || model.PlayerHoldsControls)
                ShowPlaybackControls();
            // The focus guard stops an inactive window, which still reports its
            // last cursor position, from being shown again on every tick, and
            // repeating cursor readings are stationary rather than motion.
            if (pointer.HasValue && IsActive)
            {
                var bounds = new Rect(Bounds.Size);
                var position = this.PointToClient(pointer.Value.Position);
                // Counts as activity inside the window when it is the first reading, the cursor
                // moved, the buttons changed or any button is held.
                if (bounds.Contains(position) && (_lastPointer is null
                    || pointer.Value.Position != _lastPointer.Value.Position || pointer.Value.Buttons != _lastPointer.Value.Buttons
                    || pointer.Value.Buttons != 0))
                {
                    ShowPlaybackControls();
                }
            }
            // With a 3-second timeout, controls hide 3 seconds after the last activity, up to one
            // 200 ms tick late.
            if (DateTime.UtcNow - _lastControlsActivity >= TimeSpan.FromSeconds(AppSettings.Current.OsdTimeoutSeconds))
                model.PlayerControlsVisible = false;
        }
        // Recorded on every tick, even with the player hidden.
        _wasPlaying = model.IsPlayerVisible;
        _lastPointer = pointer;
    }

    void ToggleFullscreen(object? sender, EventArgs e)
    {
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
    }

    internal async void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model)
            return;
        // Locked hands keystrokes to nothing: the gate is only as strong as the
        // keys it does not control.
        if (model.Licence.IsLocked)
            return;
        if (e.Key == Key.O && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Set before the await, because routing continues once the method returns there.
            e.Handled = true;
            var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open media", AllowMultiple = false })).FirstOrDefault();
            var path = file?.TryGetLocalPath();
            if (path != null)
                OpenLocal(path);
            return;
        }
        // Ctrl+F and Ctrl+K open search only outside the player.
        if (!model.IsPlayerVisible && e.KeyModifiers.HasFlag(KeyModifiers.Control) && (e.Key == Key.F || e.Key == Key.K))
        {
            e.Handled = true;
            model.Navigate("search");
            model.Search.RequestFocus();
            return;
        }
        if (!model.IsPlayerVisible && e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.B)
        {
            e.Handled = true;
            model.ToggleSidebarCommand.Execute(null);
            return;
        }
        if (model.IsPlayerVisible)
        {
            // Quiet keys leave hidden controls hidden but keep visible ones alive.
            if (!model.PlayerKeyIsQuiet(e.Key) || model.PlayerControlsVisible)
                ShowPlaybackControls();
            // Keys the player declines keep routing to other handlers.
            if (!model.HandlePlayerKey(e.Key, e.KeyModifiers))
                return;
            // Consume the matching key-up as well.
            _handledPlaybackKeys.Add(e.Key);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && model.ExitConfirmationVisible)
        {
            // Marked handled so the bubbling Escape handler does not ask to exit again.
            model.ExitConfirmationVisible = false;
            e.Handled = true;
        }
    }

    // Esc asks to quit only when no page used it (to clear a search or close a detail).
    void HandleEscape(object? sender, KeyEventArgs e)
    {
        // Runs only when unlocked with the player hidden, and only if no earlier handler consumed
        // Escape.
        if (e.Key != Key.Escape || DataContext is not MainWindowViewModel { Licence.IsLocked: false, IsPlayerVisible: false } model)
            return;
        model.RequestExit();
        e.Handled = true;
    }

    void OpenLocal(string path)
    {
        if (DataContext is MainWindowViewModel model && !model.Licence.IsLocked)
        {
            // The target gets a file URI from the full path, the file name as title, "local:" plus
            // the path as given as its id, and the extension without its dot, e.g. "mkv".
            model.OpenTarget(new PlaybackTarget(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri,
                System.IO.Path.GetFileName(path), CatalogueKind.Movie, "local:" + path, System.IO.Path.GetExtension(path).TrimStart('.')));
        }
    }
}
