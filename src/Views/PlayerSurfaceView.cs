/*
 * Waits until the LibVLC video host owns a native window, then tells the view model it is ready.
 * Joining the visual tree or changing DataContext starts a check that runs once at once. If no
 * window handle exists yet, it repeats every 10 ms on a background-priority timer until one
 * appears or the control detaches. Detaching stops polling and cancels readiness on the view
 * model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class PlayerSurfaceView : UserControl
{
    private readonly DispatcherTimer _nativeHostTimer;
    private bool _isAttached;

    public PlayerSurfaceView()
    {
        InitializeComponent();
        _nativeHostTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(10),
            DispatcherPriority.Background,
            (_, _) => CheckNativeHost());

        DataContextChanged += (_, _) => BeginNativeHostCheck();
        AttachedToVisualTree += (_, _) =>
        {
            _isAttached = true;
            BeginNativeHostCheck();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _isAttached = false;
            _nativeHostTimer.Stop();
            if (DataContext is PlayerSurfaceViewModel viewModel)
            {
                viewModel.CancelNativeHostReady();
            }
        };
    }

    private void BeginNativeHostCheck()
    {
        _nativeHostTimer.Stop();
        // Polling needs both a live visual tree and a PlayerSurfaceViewModel; otherwise the timer
        // simply stays stopped.
        if (!_isAttached || DataContext is not PlayerSurfaceViewModel)
        {
            return;
        }

        CheckNativeHost();
        if (!HasNativeHost)
        {
            _nativeHostTimer.Start();
        }
    }

    private void CheckNativeHost()
    {
        if (!_isAttached || DataContext is not PlayerSurfaceViewModel viewModel)
        {
            _nativeHostTimer.Stop();
            return;
        }
        if (!HasNativeHost)
        {
            return;
        }

        // The timer stops before marking, so MarkNativeHostReady runs once per check cycle.
        _nativeHostTimer.Stop();
        viewModel.MarkNativeHostReady();
    }

    private bool HasNativeHost
    {
        get
        {
            MediaPlayer player = VideoHost.MediaPlayer;
            if (player is null)
            {
                return false;
            }

            // A handle counts as present when Hwnd is nonzero on Windows, and when XWindow is
            // nonzero elsewhere.
            return OperatingSystem.IsWindows()
                ? player.Hwnd != nint.Zero
                : player.XWindow != 0;
        }
    }

    public void DetachMediaPlayer()
    {
        // Stops polling first; once MediaPlayer is null, HasNativeHost reports false.
        _nativeHostTimer.Stop();
        VideoHost.DataContext = null;
        VideoHost.MediaPlayer = null;
    }
}
