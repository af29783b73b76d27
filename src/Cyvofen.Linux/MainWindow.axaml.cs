/*
 * Hosts the main window: it swaps in the start page, keeps the on-screen playback controls visible
 * while there is activity, routes keyboard shortcuts to the view model and runs a two-step close.
 * A 200 ms background timer polls an X11 pointer monitor alongside Avalonia pointer events, so
 * pointer motion seen by the monitor inside the active window also counts as activity. Closing is
 * cancelled once, awaits the view model's shutdown and detaches player surfaces, then closes again
 * with an approval flag set. Most handlers look up the view model through DataContext on each call
 * rather than caching it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using Cyvofen.Linux.Services;
using Cyvofen.Linux.ViewModels;
using Cyvofen.Linux.Views;
using System.ComponentModel;
using System.Collections.Generic;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System.IO;
using System.Linq;
using Cyvofen.Linux.Models;

namespace Cyvofen.Linux;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after shutdown preparation succeeds, so that the second Close() passes through the
    /// Closing handler instead of being cancelled again.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Keys whose KeyDown the player consumed; the matching KeyUp is also marked handled and the
    /// key is removed, so other controls do not see a lone key release.
    /// </summary>
    private readonly HashSet<Key> _handledPlaybackKeys = [];
    private readonly DispatcherTimer _controlsTimer;
    private readonly X11PointerMonitor _pointer = new();
    /// <summary>
    /// Previous X11 reading (screen point and motion value); comparing against it shows pointer
    /// movement between timer ticks.
    /// </summary>
    private (PixelPoint, uint)? _lastPointer;
    /// <summary>
    /// Whether the player was visible on the previous tick, so the controls are shown on the tick
    /// when the player first appears.
    /// </summary>
    private bool _wasPlaying;
    private PixelPoint? _lastAvaloniaPointer;
    private DateTime _lastControlsActivity = DateTime.UtcNow;

    public MainWindow()
    {
        InitializeComponent();
        // Captured before any swap so the transition can be restored if the property reads back
        // null.
        var pageTransition = PageHost.PageTransition;
        void ChangeDocument()
        {
            var previous = PageHost.PageTransition;
            // Clearing the transition makes the start-page swap instant; the previous transition
            // is put back right after.
            PageHost.PageTransition = null!;
            PageHost.Content = PageSelector.CurrentPage(AppSettings.Current.StartPage);
            PageHost.PageTransition = previous ?? pageTransition;
        }
        ChangeDocument();
        AppSettings.Current.PropertyChanged += delegate(object? sender, PropertyChangedEventArgs e)
        {
            // When the settings instance reports StartPageChangeRequested, the page is not rebuilt
            // here.
            if (e.PropertyName is nameof(AppSettings.StartPage) && sender is not AppSettings { StartPageChangeRequested: true })
                ChangeDocument();
        };
        AddHandler(InputElement.PointerMovedEvent, delegate(object? _, PointerEventArgs e)
        {
            // Compared in screen coordinates, so an event repeated at the same point is not
            // treated as activity.
            var point = this.PointToScreen(e.GetPosition(this));
            if (_lastAvaloniaPointer != point) ShowPlaybackControls();
            _lastAvaloniaPointer = point;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        AddHandler(InputElement.PointerPressedEvent, delegate { ShowPlaybackControls(); }, RoutingStrategies.Tunnel, handledEventsToo: false);
        PropertyChanged += delegate(object? _, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == WindowStateProperty && DataContext is MainWindowViewModel vm)
                vm.IsPlayerFullscreen = WindowState == WindowState.FullScreen;
        };
        _controlsTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) => UpdatePlaybackControls());
        _controlsTimer.Start();
        AddHandler(InputElement.KeyDownEvent, HandleKeyDown, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyUpEvent, delegate(object? _, KeyEventArgs e) { if (_handledPlaybackKeys.Remove(e.Key)) e.Handled = true; }, RoutingStrategies.Tunnel);
        DataContextChanged += delegate
        {
            if (DataContext is not MainWindowViewModel vm) return;
            vm.ExitRequested += (_, _) => Close();
            vm.FullscreenToggleRequested += (_, _) => WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
            vm.IsPlayerFullscreen = WindowState == WindowState.FullScreen;
        };
        Closing += async delegate(object? _, WindowClosingEventArgs e)
        {
            if (_closeApproved || DataContext is not MainWindowViewModel viewModel) return;
            // Cancellation must be set before the first await, because the close decision is taken
            // when the handler returns there; the window then stays open until Close() is called
            // again.
            e.Cancel = true;
            try
            {
                await viewModel.PrepareShutdownAsync();
                foreach (var surface in PlayerSurfaceHost.GetVisualDescendants().OfType<PlayerSurfaceView>())
                    surface.DetachMediaPlayer();
                _closeApproved = true;
                Close();
            }
            catch
            {
                // _closeApproved stays false, so a later close attempt runs the whole shutdown
                // sequence again.
                Title = "Cyvofen — playback is still stopping; try closing again shortly";
            }
        };
        Activated += delegate { (DataContext as MainWindowViewModel)?.Licence.OnActivated(); };
        Closed += delegate
        {
            _controlsTimer.Stop();
            _pointer.Dispose();
            (DataContext as MainWindowViewModel)?.Dispose();
        };
        Opened += delegate
        {
            if (DataContext is MainWindowViewModel viewModel) _ = viewModel.Licence.StartAsync();
            (DataContext as MainWindowViewModel)?.NavigateToStartPage();
            // Skips the program path and opens the first argument that names an existing file.
            var startup = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(File.Exists);
            if (startup is not null) OpenLocal(startup);
        };
    }

    internal void ShowPlaybackControls()
    {
        _lastControlsActivity = DateTime.UtcNow;
        if (DataContext is MainWindowViewModel viewModel)
            viewModel.PlayerControlsVisible = true;
    }

    private void UpdatePlaybackControls()
    {
        if (DataContext is not MainWindowViewModel viewModel) return;
        var pointer = _pointer.Read();
        if (viewModel.IsPlayerVisible)
        {
            // While the player is visible, controls are kept shown on its first visible tick and
            // for as long as the view model reports that the player holds them.
            if (!_wasPlaying || viewModel.PlayerHoldsControls) ShowPlaybackControls();
            // X11 readings count only while the window is active and the point lies inside it, and
            // only if the reading changed or reports nonzero motion.
            if (pointer is (var point, var motion) && IsActive
                && new Rect(Bounds.Size).Contains(this.PointToClient(point))
                && (pointer != _lastPointer || motion != 0)) ShowPlaybackControls();
            // With OsdTimeoutSeconds set to 3, hiding happens on the first tick at least 3 s after
            // the last activity, so up to about 200 ms late.
            if (DateTime.UtcNow - _lastControlsActivity >= TimeSpan.FromSeconds(AppSettings.Current.OsdTimeoutSeconds))
                viewModel.PlayerControlsVisible = false;
        }
        // Recorded on every tick, including while the player is hidden, so comparisons always use
        // the latest reading.
        _wasPlaying = viewModel.IsPlayerVisible;
        _lastPointer = pointer;
    }

    private async void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel) return;
        // A locked licence disables every shortcut, including opening files.
        if (viewModel.Licence.IsLocked) return;
        if (e.Key == Key.O && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Marked handled before the await, while the event is still being routed.
            e.Handled = true;
            var path = (await StorageProvider.OpenFilePickerAsync(new() { Title = "Open media", AllowMultiple = false }))
                .FirstOrDefault()?.TryGetLocalPath();
            if (path is not null) OpenLocal(path);
            return;
        }
        if (!viewModel.IsPlayerVisible && e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key is Key.F or Key.K)
        {
            e.Handled = true;
            viewModel.Navigate("search");
            viewModel.Search.RequestFocus();
            return;
        }
        if (!viewModel.IsPlayerVisible && e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.B)
        {
            e.Handled = true;
            viewModel.ToggleSidebarCommand.Execute(null);
            return;
        }
        if (viewModel.IsPlayerVisible)
        {
            // Keep the bar for actionable input. Ordinary seek/volume keys are
            // immediate media feedback and should not force the bar onto the
            // video every time the user scrubs.
            if (!viewModel.PlayerKeyIsQuiet(e.Key) || viewModel.PlayerControlsVisible)
                ShowPlaybackControls();
            // Keys the player does not handle stay unhandled and are not tracked for KeyUp.
            if (!viewModel.HandlePlayerKey(e.Key, e.KeyModifiers)) return;
            _handledPlaybackKeys.Add(e.Key);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (viewModel.ExitConfirmationVisible) viewModel.ExitConfirmationVisible = false;
            else viewModel.RequestExit();
            e.Handled = true;
        }
    }

    private void OpenLocal(string path)
    {
        // For "clip.mkv", the URI comes from the absolute path resolved against the current
        // directory, while the name is "clip.mkv", the key is "local:clip.mkv" as given and the
        // extension is "mkv".
        if (DataContext is MainWindowViewModel viewModel && !viewModel.Licence.IsLocked)
            viewModel.OpenTarget(new PlaybackTarget(new Uri(Path.GetFullPath(path)).AbsoluteUri, Path.GetFileName(path),
                CatalogueKind.Movie, "local:" + path, Path.GetExtension(path).TrimStart('.')));
    }
}
