/*
 * Keeps the display and system awake during playback and releases them afterwards. KeepAwake and
 * AllowSleep are meant to be paired, and both tolerate repeated calls. On Windows one kernel power
 * request is created on first use, reused across calls and closed in Dispose. Elsewhere a
 * systemd-inhibit child process holds an idle and sleep lock until its stdin is closed. One lock
 * object serialises every change to this state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Cyvofen.Windows.Services;

public sealed class PlaybackAwake : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private const int PowerRequestDisplayRequired = 0;
    private const int PowerRequestSystemRequired = 1;
    /// <summary>
    /// Guards _request, _active and _inhibitor for all public entry points.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds the power request handle. It is 0 when none exists yet or when creation failed.
    /// </summary>
    private nint _request;
    /// <summary>
    /// Set by KeepAwake and cleared by AllowSleep; it turns repeated KeepAwake calls into no-ops.
    /// </summary>
    private bool _active;
    private Process? _inhibitor;

    public void KeepAwake()
    {
        if (!OperatingSystem.IsWindows())
        {
            lock (_gate) KeepAwakeInhibitor();
            return;
        }
        lock (_gate)
        {
            if (_active) return;
            // If creation fails, the method returns before setting _active, so the next KeepAwake
            // tries again.
            if (_request == 0) _request = CreateRequest();
            if (_request == 0) return;
            // Setting both request types keeps the screen on and the machine out of sleep.
            PowerSetRequest(_request, PowerRequestDisplayRequired);
            PowerSetRequest(_request, PowerRequestSystemRequired);
            _active = true;
        }
    }

    public void AllowSleep()
    {
        lock (_gate)
        {
            if (!OperatingSystem.IsWindows()) AllowSleepInhibitor();
            // Off Windows, _active is never set, so the method returns here once the inhibitor is
            // released.
            if (!_active || _request == 0) return;
            PowerClearRequest(_request, PowerRequestDisplayRequired);
            PowerClearRequest(_request, PowerRequestSystemRequired);
            // The handle is kept for the next KeepAwake; only Dispose closes it.
            _active = false;
        }
    }

    // Off Windows: the broadly-available systemd-inhibit. The inhibitor is a helper
    // tied to the app through stdin, so it disappears once the app's end of that
    // pipe closes.
    private void KeepAwakeInhibitor()
    {
        // Keep a healthy inhibitor across one playback item replacing
        // another. Only recover from the helper unexpectedly disappearing.
        if (_inhibitor is { HasExited: false }) return;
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
            // systemd-inhibit holds its lock only while the wrapped command runs, and cat keeps
            // running while the redirected stdin stays open.
            _inhibitor = Process.Start(start);
            // Stderr is drained in the background so the helper cannot stall on a full pipe. The
            // task is not awaited.
            _inhibitor?.StandardError.ReadToEndAsync();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Without systemd-inhibit playback still works; the user's own
            // idle settings simply apply.
        }
    }

    private void AllowSleepInhibitor()
    {
        if (_inhibitor is null) return;
        // Closing stdin lets cat finish. An IOException here means the pipe is already gone, for
        // example because the helper exited.
        try { _inhibitor.StandardInput.Close(); }
        catch (System.IO.IOException) { }
        _inhibitor.Dispose();
        _inhibitor = null;
    }

    private static nint CreateRequest()
    {
        var context = new ReasonContext { Version = 0, Flags = 1, SimpleReasonString = "Cyvofen media playback" };
        var handle = PowerCreateRequest(ref context);
        // PowerCreateRequest reports failure as -1 (INVALID_HANDLE_VALUE). It is mapped to 0 so
        // one value means "no handle" everywhere.
        return handle == -1 ? 0 : handle;
    }

    public void Dispose()
    {
        // The requests are cleared before the handle is closed. Afterwards _request is 0, so a
        // later KeepAwake would create a fresh request.
        AllowSleep();
        lock (_gate)
        {
            if (_request != 0) CloseHandle(_request);
            _request = 0;
        }
    }

    /// <summary>
    /// Sequential Unicode layout, so the reason string marshals as a wide-character pointer after
    /// the two uint fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)] public string SimpleReasonString;
    }
}
