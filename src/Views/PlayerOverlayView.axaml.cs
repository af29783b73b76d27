/*
 * A user control inside a separate overlay window above the player turns keyboard, pointer, wheel
 * and tap input into calls on the MainWindowViewModel found in its DataContext and on the owning
 * MainWindow. On attach it finds its window and owner, hooks tunnel-phase key handlers and starts
 * a 200 ms timer that keeps the overlay window's size and position matched to the owner; on detach
 * it undoes all of this. Property changes on the view model drive the cursor and the track menu's
 * scroll position. Taps are deduplicated and delayed so that a double tap means fullscreen instead
 * of toggling play.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class PlayerOverlayView : UserControl
{
    /// <summary>
    /// Polls the owner's bounds at background priority, because the overlay window does not follow
    /// the owner on its own.
    /// </summary>
    private readonly DispatcherTimer _geometryTimer;
    /// <summary>
    /// Keys whose KeyDown the player consumed, so the matching KeyUp is marked handled too. For
    /// example, Space down is handled, which adds Space, and Space up then removes it and is marked
    /// handled.
    /// </summary>
    private readonly HashSet<Key> _handledKeys = [];

    private MainWindow? _owner;
    private Window? _overlayWindow;
    private MainWindowViewModel? _shell;
    private DispatcherTimer? _tapTimer;
    private Point? _lastPointer;
    /// <summary>
    /// Time of the last double tap; a single-tap tick within 500 ms of it is dropped.
    /// </summary>
    private DateTime _lastDoubleTap = DateTime.MinValue;
    /// <summary>
    /// Routed event and timestamp of the last accepted tap, read by IsNewTap.
    /// </summary>
    private (RoutedEvent? Event, ulong Timestamp) _lastTap;

    public PlayerOverlayView()
    {
        InitializeComponent();

        _geometryTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(200),
            DispatcherPriority.Background,
            (_, _) => SyncOverlayGeometry());

        AttachedToVisualTree += (_, _) =>
        {
            // The hosting window can only be found once the control is in a visual tree.
            _overlayWindow = TopLevel.GetTopLevel(this) as Window;
            _overlayWindow?.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            _overlayWindow?.AddHandler(InputElement.KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
            // Prefers the overlay window's owner and falls back to the application's main window.
            _owner = (_overlayWindow?.Owner as MainWindow)
                     ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
            _geometryTimer.Start();
            // Runs one sync after layout rather than waiting for the first 200 ms tick.
            Dispatcher.UIThread.Post(SyncOverlayGeometry, DispatcherPriority.Loaded);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _geometryTimer.Stop();
            _tapTimer?.Stop();
            _owner = null;
            _overlayWindow?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            _overlayWindow?.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
            _overlayWindow = null;
        };

        DataContextChanged += (_, _) => BindShell();
        // Keeps the view model's viewport in step with resizes; BindShell covers a view model set
        // after the first layout.
        SizeChanged += (_, e) => _shell?.SetPlayerViewport(e.NewSize.Width, e.NewSize.Height);

        // Tunnel-phase keyboard routing: this overlay is a separate window, so key
        // bindings on the parent never see these events, and with nothing in it
        // focused they are raised on that window alone.
        void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (_shell is not { IsPlayerVisible: true })
            {
                return;
            }

            // A quiet key does not bring back hidden controls, but it keeps them showing if they
            // are already visible.
            if (!_shell.PlayerKeyIsQuiet(e.Key) || _shell.PlayerControlsVisible)
            {
                _owner?.ShowPlaybackControls();
            }

            if (!_shell.HandlePlayerKey(e.Key, e.KeyModifiers))
            {
                // A key the player leaves (Ctrl+O) goes to the main window, as it would without this window.
                _owner?.HandleKeyDown(sender, e);
                return;
            }

            _handledKeys.Add(e.Key);
            e.Handled = true;
        }

        void OnKeyUp(object? sender, KeyEventArgs e)
        {
            if (_handledKeys.Remove(e.Key))
            {
                e.Handled = true;
            }
        }

        // Only actual movement counts. Pointer-entered also fires when the overlay
        // appears under the cursor and when tapping an app button raises the overlay.
        Root.PointerMoved += (_, e) =>
        {
            Point position = e.GetPosition(this);
            // A change under 1 unit in summed X and Y distance counts as no movement. For example,
            // (10,10) to (10.4,10.3) sums to 0.7 and is ignored.
            if (_lastPointer is { } last && Math.Abs(last.X - position.X) + Math.Abs(last.Y - position.Y) < 1)
            {
                return;
            }

            _lastPointer = position;
            _owner?.ShowPlaybackControls();
        };
        Root.PointerPressed += (_, _) => _owner?.ShowPlaybackControls();
        Root.PointerWheelChanged += (_, e) =>
        {
            if (_shell is not { IsPlayerVisible: true })
            {
                return;
            }

            // Wheel input over the visible menu is left to the menu for its own scrolling.
            if (e.Source is Avalonia.Visual source && MenuHost.IsVisible && source.GetSelfAndVisualAncestors().Contains(MenuHost))
            {
                return;
            }

            // Horizontal-only wheel input has a near-zero Y and does not change volume.
            if (Math.Abs(e.Delta.Y) < 0.001)
            {
                return;
            }

            // Each wheel event moves volume by a fixed 5, whatever the size of the delta.
            _shell.AdjustVolume(e.Delta.Y > 0 ? 5 : -5);
            e.Handled = true;
        };

        // Single tap toggles play; a second tap within the window is fullscreen instead.
        HitLayer.Tapped += (_, e) =>
        {
            if (_shell is null || !IsNewTap(e))
            {
                return;
            }

            // While the track picker is open, a tap only closes it.
            if (_shell.IsPlayerTrackPickerOpen)
            {
                _shell.CloseTrackPickerCommand.Execute(null);
                return;
            }

            // Restarting the timer on every tap means the single-tap action fires 280 ms after the
            // latest tap, unless a double tap stops it first. The -=/+= pair keeps exactly one
            // Tick handler attached.
            _tapTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
            _tapTimer.Tick -= OnSingleTap;
            _tapTimer.Tick += OnSingleTap;
            _tapTimer.Stop();
            _tapTimer.Start();
        };
        HitLayer.DoubleTapped += (_, e) =>
        {
            if (!IsNewTap(e))
            {
                return;
            }

            // Stamped so that a single-tap tick arriving shortly after this does not also toggle
            // play.
            _lastDoubleTap = DateTime.UtcNow;
            _tapTimer?.Stop();
            _shell?.PlayerFullscreenCommand.Execute(null);
        };

        // While the pointer is over the bars or the menu, the view model is told so through
        // PlayerPointerOverControls.
        foreach (var zone in new Control[] { TopBar, BottomBar, MenuHost })
        {
            zone.PointerEntered += (_, _) => SetPointerOverControls(true);
            zone.PointerExited += (_, _) => SetPointerOverControls(false);
        }

        SeekBar.ValueCommitted += (_, fraction) => _shell?.SeekToFraction(fraction);
        // Maps the 0–1 fraction to a whole percent; 0.374 becomes 37.4, which rounds to 37.
        VolumeBar.ValueCommitted += (_, fraction) => _shell?.SetVolume((int)Math.Round(fraction * 100), false);
    }

    // The video view raises the floating window's pointer events once more, so each
    // gesture arrives twice with the same pointer event behind it.
    private bool IsNewTap(TappedEventArgs e)
    {
        // Tuple equality compares both the event and the timestamp, so a second delivery of the
        // same gesture is rejected.
        if (_lastTap == (e.RoutedEvent, e.Timestamp))
        {
            return false;
        }

        _lastTap = (e.RoutedEvent, e.Timestamp);
        return true;
    }

    private void OnSingleTap(object? sender, EventArgs e)
    {
        _tapTimer?.Stop();
        if (DateTime.UtcNow - _lastDoubleTap < TimeSpan.FromMilliseconds(500))
        {
            return;
        }

        _shell?.PlayerToggleCommand.Execute(null);
    }

    private void SetPointerOverControls(bool value)
    {
        if (_shell is not null)
        {
            _shell.PlayerPointerOverControls = value;
        }
    }

    private void BindShell()
    {
        // Unhooks the previous view model so it no longer drives this view's cursor or menu.
        if (_shell is not null)
        {
            _shell.PropertyChanged -= OnShellChanged;
        }

        _shell = DataContext as MainWindowViewModel;
        if (_shell is not null)
        {
            _shell.PropertyChanged += OnShellChanged;
            // Bounds stays zero before the first layout; in that case SizeChanged supplies the
            // size later.
            if (Bounds.Width > 0)
            {
                _shell.SetPlayerViewport(Bounds.Width, Bounds.Height);
            }
        }

        UpdateCursor();
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.PlayerControlsVisible):
            case nameof(MainWindowViewModel.IsPlayerVisible):
            case nameof(MainWindowViewModel.HasPlayerError):
                UpdateCursor();
                break;

            case nameof(MainWindowViewModel.PlayerTrackOptions):
                // Posted at Loaded priority so the containers for the new options exist before the
                // highlighted one is searched for.
                Dispatcher.UIThread.Post(ScrollHighlightedIntoView, DispatcherPriority.Loaded);
                break;
        }
    }

    private void UpdateCursor()
    {
        // The cursor is hidden only while the player shows without controls or an error. Setting
        // it to null returns to the inherited cursor.
        bool hide = _shell is { IsPlayerVisible: true, PlayerControlsVisible: false, HasPlayerError: false };
        Cursor = hide ? new Cursor(StandardCursorType.None) : null;
    }

    private void ScrollHighlightedIntoView()
    {
        // Only realized containers are searched, so a highlighted option that has no container is
        // not scrolled to.
        foreach (Control container in MenuItems.GetRealizedContainers())
        {
            if (container?.DataContext is PlayerTrackOption { IsHighlighted: true })
            {
                container.BringIntoView();
                break;
            }
        }
    }

    // The overlay window is a child of the main window so it survives the main window
    // taking native fullscreen, but it must mirror the owner's bounds - a separate
    // window does not inherit WindowState or Position.
    private void SyncOverlayGeometry()
    {
        if (_owner is null || _overlayWindow is null || !_overlayWindow.IsVisible)
        {
            return;
        }

        Avalonia.Size size = _owner.Bounds.Size;
        // A zero size from an owner that has not been laid out is skipped. Each value is compared
        // before it is assigned, so the 200 ms poll only writes when something changed.
        if (size.Width > 0 && _overlayWindow.Width != size.Width)
        {
            _overlayWindow.Width = size.Width;
        }

        if (size.Height > 0 && _overlayWindow.Height != size.Height)
        {
            _overlayWindow.Height = size.Height;
        }

        // The owner's client origin in screen pixels, which places the overlay over the client
        // area.
        PixelPoint origin = _owner.PointToScreen(new Point(0, 0));
        if (_overlayWindow.Position != origin)
        {
            _overlayWindow.Position = origin;
        }
    }
}
