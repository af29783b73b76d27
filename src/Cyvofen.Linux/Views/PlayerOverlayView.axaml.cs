/*
 * Runs the player overlay, which sits in its own window over the main window during playback, and
 * passes keyboard, pointer, wheel, tap and slider input to the MainWindowViewModel. When attached,
 * it finds its own window and the owner main window. A 200 ms timer then keeps the overlay
 * window's size and screen position matched to that owner. It listens to the view model's property
 * changes to hide the cursor while the controls are hidden and to scroll the highlighted track
 * option into view. Single taps are delayed by a timer so that a double tap can cancel them and
 * toggle fullscreen instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Linux.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvofen.Linux.Views
{
    public partial class PlayerOverlayView : UserControl
    {
        /// <summary>
        /// Polls every 200 ms at background priority between attach and detach, so the overlay
        /// follows the owner without needing its move or resize events.
        /// </summary>
        private readonly DispatcherTimer _geometryTimer;
        /// <summary>
        /// Keys whose key-down the view model consumed; the key-up handler removes each one, so its
        /// key-up is swallowed once.
        /// </summary>
        private readonly HashSet<Key> _handledKeys = new();
        /// <summary>
        /// UTC time of the last double tap; OnSingleTap drops a pending single tap that fires
        /// within 500 ms of it.
        /// </summary>
        private DateTime _lastDoubleTap = DateTime.MinValue;
        private MainWindow? _owner;
        private Window? _overlayWindow;
        private MainWindowViewModel? _shell;
        private DispatcherTimer? _tapTimer;
        /// <summary>
        /// Last pointer position seen, used to ignore moves shorter than one unit.
        /// </summary>
        private Avalonia.Point? _lastPointer;

        public PlayerOverlayView()
        {
            InitializeComponent();
            _geometryTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background,
                (_, _) => SyncOverlayGeometry());

            AttachedToVisualTree += (_, _) =>
            {
                _overlayWindow = TopLevel.GetTopLevel(this) as Window;
                // Prefers the overlay window's owner and falls back to the desktop lifetime's main
                // window when the owner is not a MainWindow.
                _owner = _overlayWindow?.Owner as MainWindow
                         ?? (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes
                             .IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
                _geometryTimer.Start();
                // Posted at Loaded priority so the first sync runs after layout instead of waiting
                // up to 200 ms for the first tick.
                Dispatcher.UIThread.Post(SyncOverlayGeometry, DispatcherPriority.Loaded);
            };
            DetachedFromVisualTree += (_, _) =>
            {
                _geometryTimer.Stop();
                _tapTimer?.Stop();
                _owner = null;
                _overlayWindow = null;
            };
            DataContextChanged += (_, _) => BindShell();
            SizeChanged += (_, e) => _shell?.SetPlayerViewport(e.NewSize.Width, e.NewSize.Height);

            AddHandler(KeyDownEvent, (_, e) =>
            {
                var vm = DataContext as MainWindowViewModel;
                if (vm is not { IsPlayerVisible: true })
                {
                    return;
                }

                // A quiet key reveals the controls only if they are already showing, which keeps
                // them up; any other key always shows them.
                if (!vm.PlayerKeyIsQuiet(e.Key) || vm.PlayerControlsVisible)
                {
                    _owner?.ShowPlaybackControls();
                }

                // Only keys the view model reports as handled are marked, so other keys keep
                // bubbling to outer handlers.
                if (vm.HandlePlayerKey(e.Key, e.KeyModifiers))
                {
                    _handledKeys.Add(e.Key);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble, false);
            // Swallow the key-up of any key whose key-down the player handled.
            AddHandler(KeyUpEvent, (_, e) =>
            {
                if (_handledKeys.Remove(e.Key))
                {
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble, false);

            Root.PointerMoved += (_, e) =>
            {
                var p = e.GetPosition(this);
                // Uses the sum of the X and Y distances: a move from (10,10) to (10.4,10.5) sums
                // to 0.9 and is ignored, while (10,10) to (11,10) sums to 1 and shows the
                // controls.
                if (_lastPointer is { } last && Math.Abs(last.X - p.X) + Math.Abs(last.Y - p.Y) < 1)
                {
                    return;
                }

                _lastPointer = p;
                _owner?.ShowPlaybackControls();
            };
            Root.PointerPressed += (_, _) => _owner?.ShowPlaybackControls();
            Root.PointerWheelChanged += (_, e) =>
            {
                if (DataContext is not MainWindowViewModel { IsPlayerVisible: true } vm)
                {
                    return;
                }

                // Let an open track menu scroll itself.
                if (e.Source is Visual source
                    && MenuHost.IsVisible
                    && source.GetSelfAndVisualAncestors().Contains(MenuHost))
                {
                    return;
                }

                // A wheel event with no vertical movement, such as a horizontal scroll, is left
                // unhandled.
                if (Math.Abs(e.Delta.Y) < 0.001)
                {
                    return;
                }

                // Each wheel event changes the volume by a fixed 5 in its direction, whatever the
                // size of the delta.
                vm.AdjustVolume(e.Delta.Y > 0 ? 5 : -5);
                e.Handled = true;
            };

            // Screen tap: close an open track menu, or toggle play/pause (double tap = fullscreen toggle).
            HitLayer.Tapped += (_, _) =>
            {
                if (DataContext is not MainWindowViewModel vm)
                {
                    return;
                }

                if (vm.IsPlayerTrackPickerOpen)
                {
                    vm.CloseTrackPickerCommand.Execute(null);
                    return;
                }

                // The timer is created once. The handler is removed and then added again so it
                // stays registered exactly once. Stop followed by Start restarts the 280 ms wait
                // on every tap.
                _tapTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
                _tapTimer.Tick -= OnSingleTap;
                _tapTimer.Tick += OnSingleTap;
                _tapTimer.Stop();
                _tapTimer.Start();
            };
            HitLayer.DoubleTapped += (_, _) =>
            {
                // Recording the time lets OnSingleTap discard a tick that still arrives after the
                // double tap.
                _lastDoubleTap = DateTime.UtcNow;
                _tapTimer?.Stop();
                (DataContext as MainWindowViewModel)?.PlayerFullscreenCommand.Execute(null);
            };

            // Track whether the pointer is over the playback chrome.
            foreach (var hover in new Control[] { TopBar, BottomBar, MenuHost })
            {
                hover.PointerEntered += (_, _) => SetPointerOverControls(true);
                hover.PointerExited += (_, _) => SetPointerOverControls(false);
            }

            SeekBar.ValueCommitted += (_, fraction) =>
                (DataContext as MainWindowViewModel)?.SeekToFraction(fraction);
            VolumeBar.ValueCommitted += (_, fraction) =>
                (DataContext as MainWindowViewModel)?.SetVolume((int)Math.Round(fraction * 100), announce: false);
        }

        private void OnSingleTap(object? sender, EventArgs e)
        {
            _tapTimer?.Stop();
            // The 500 ms window is longer than the 280 ms tap delay, so a tick queued around a
            // double tap is ignored.
            if (DateTime.UtcNow - _lastDoubleTap < TimeSpan.FromMilliseconds(500))
            {
                return; // part of a double-tap (fullscreen)
            }

            (DataContext as MainWindowViewModel)?.PlayerToggleCommand.Execute(null);
        }

        private void SetPointerOverControls(bool value)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.PlayerPointerOverControls = value;
            }
        }

        private void BindShell()
        {
            // Unsubscribes the previous view model so a replaced DataContext stops updating this
            // view.
            if (_shell is not null)
            {
                _shell.PropertyChanged -= OnShellChanged;
            }

            _shell = DataContext as MainWindowViewModel;
            if (_shell is not null)
            {
                _shell.PropertyChanged += OnShellChanged;
                // Bounds is zero before the first layout; in that case SizeChanged reports the
                // size later.
                if (Bounds.Width > 0)
                {
                    _shell.SetPlayerViewport(Bounds.Width, Bounds.Height);
                }
            }

            UpdateCursor();
        }

        private void OnShellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.PlayerControlsVisible):
                case nameof(MainWindowViewModel.IsPlayerVisible):
                case nameof(MainWindowViewModel.HasPlayerError):
                    UpdateCursor();
                    break;
                case nameof(MainWindowViewModel.PlayerTrackOptions):
                    // Posted at Loaded priority so the menu's item containers exist before the
                    // highlighted one is searched for.
                    Dispatcher.UIThread.Post(ScrollHighlightedIntoView, DispatcherPriority.Loaded);
                    break;
            }
        }

        private void UpdateCursor()
        {
            // The cursor is hidden only when the player is visible, the controls are hidden and
            // there is no error; otherwise null clears the local cursor.
            var hidden = _shell is { IsPlayerVisible: true, PlayerControlsVisible: false, HasPlayerError: false };
            Cursor = hidden ? new Cursor(StandardCursorType.None) : null;
        }

        private void ScrollHighlightedIntoView()
        {
            // Scrolls to the first realized container whose option is highlighted, then stops.
            foreach (var item in MenuItems.GetRealizedContainers())
            {
                if (item is Control c
                    && c.DataContext is Models.PlayerTrackOption { IsHighlighted: true })
                {
                    c.BringIntoView();
                    break;
                }
            }
        }

        private void SyncOverlayGeometry()
        {
            // Nothing is done until both windows are known and the overlay is showing.
            if (_owner is null || _overlayWindow is null || !_overlayWindow.IsVisible)
            {
                return;
            }

            // Track the owner window's size and screen position.
            var size = _owner.Bounds.Size;
            // Zero sizes are skipped so an owner that has not been measured yet does not collapse
            // the overlay; each value is written only when it differs.
            if (size.Width > 0 && _overlayWindow.Width != size.Width)
            {
                _overlayWindow.Width = size.Width;
            }

            if (size.Height > 0 && _overlayWindow.Height != size.Height)
            {
                _overlayWindow.Height = size.Height;
            }

            // The owner's client origin, in screen coordinates, becomes the overlay window's
            // position, so the overlay covers the owner's content area.
            var screen = _owner.PointToScreen(new Avalonia.Point(0, 0));
            if (_overlayWindow.Position != screen)
            {
                _overlayWindow.Position = screen;
            }
        }
    }
}
