using System;
using System.Diagnostics;

namespace Cyvofen.Linux.Services;

/// <summary>
/// Prevents Cyvofen from idling while playback is running, using the
/// broadly-available <c>systemd-inhibit</c>. The inhibitor is a helper tied
/// to the app through stdin, so it disappears once the app's end of that
/// pipe closes.
/// </summary>
public sealed class PlaybackAwake : IDisposable
{
    private Process? _inhibitor;

    public void KeepAwake()
    {
        // Keep a healthy inhibitor across one playback item replacing
        // another. Only recover from the helper unexpectedly disappearing.
        if (_inhibitor is { HasExited: false }) return;
        // Releases the exited helper's handle first. A null from Process.Start leaves nothing
        // held, so the next call retries.
        _inhibitor?.Dispose();
        try
        {
            var start = new ProcessStartInfo("systemd-inhibit")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in new[]
            {
                "--what=idle:sleep", "--who=Cyvofen", "--why=Media playback", "--mode=block", "cat",
            }) start.ArgumentList.Add(argument);
            _inhibitor = Process.Start(start);
            // Draining stderr stops the helper from blocking on a full pipe.
            _inhibitor?.StandardError.ReadToEndAsync();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Without systemd-inhibit playback still works; the user's own
            // idle settings simply apply.
        }
    }

    public void AllowSleep()
    {
        if (_inhibitor is null) return;
        // Closing stdin ends cat, which releases the inhibitor. A pipe that is already broken is
        // ignored.
        try { _inhibitor.StandardInput.Close(); }
        catch (System.IO.IOException) { }
        _inhibitor.Dispose();
        _inhibitor = null;
    }

    public void Dispose() => AllowSleep();
}
