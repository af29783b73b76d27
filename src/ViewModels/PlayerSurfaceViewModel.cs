/*
 * Pairs a LibVLC MediaPlayer with the shell view model and a one-shot signal that the native host
 * exists. Whichever of MarkNativeHostReady or CancelNativeHostReady runs first settles it, and
 * later calls do nothing.
 */
using LibVLCSharp.Shared;

namespace Cyvofen.Windows.ViewModels;

public sealed class PlayerSurfaceViewModel
{
    /// <summary>
    /// Continuations run asynchronously, so awaiting code never runs inline inside the caller that
    /// settles the signal.
    /// </summary>
    private readonly TaskCompletionSource<bool> _nativeHostReady = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public PlayerSurfaceViewModel(MediaPlayer mediaPlayer, MainWindowViewModel shell)
    {
        MediaPlayer = mediaPlayer;
        Shell = shell;
    }

    public MediaPlayer MediaPlayer { get; }
    public MainWindowViewModel Shell { get; }
    public Task NativeHostReady => _nativeHostReady.Task;

    public void MarkNativeHostReady() => _nativeHostReady.TrySetResult(true);

    public void CancelNativeHostReady() => _nativeHostReady.TrySetCanceled();
}
