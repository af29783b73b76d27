using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace Cyvofen.Windows.Licensing;

/// <summary>Where the licence server is and what this build says about itself.</summary>
public static class LicenceConfig
{
    /// <summary>The licence server and website root. Set <c>CYVOFEN_LICENCE_API</c> to point the app at
    /// another server (the stand-in in <c>stubs/licence</c> listens on the default).</summary>
    public static string ApiBase =>
        Environment.GetEnvironmentVariable("CYVOFEN_LICENCE_API") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "http://127.0.0.1:8787";

    /// <summary>The key certificates are checked against (SubjectPublicKeyInfo, ECDSA P-256). The
    /// maker's key is not in the sources, so none is held and no certificate verifies.</summary>
    public static byte[] PublicKey { get; } = Array.Empty<byte>();

    /// <summary>
    /// Every platform other than Windows reports "linux", macOS included.
    /// </summary>
    public static string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";

    /// <summary>
    /// Build metadata after '+' is dropped, so "2.3.1+abc" reports "2.3.1". A missing attribute or
    /// an empty result falls back to "1.0.0".
    /// </summary>
    public static string AppVersion =>
        typeof(LicenceConfig).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] is { Length: > 0 } version ? version : "1.0.0";
}

/// <summary>Where a device link stands.</summary>
public enum LinkState { Pending, Approved, Rejected }

/// <summary>Opens a web page in the user's browser.</summary>
public static class ExternalBrowser
{
    public static bool Open(string url)
    {
        // Only absolute http and https URLs get this far. File paths and other schemes return
        // false without starting a process.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }
        try
        {
            var info = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
            // Outside Windows the URL goes as one argument to open or xdg-open, not through a
            // shell, so its characters are not interpreted.
            if (!OperatingSystem.IsWindows())
            {
                info.ArgumentList.Add(uri.AbsoluteUri);
            }
            // With the shell, a browser that is already running takes the page and no process is returned.
            using var process = Process.Start(info);
            // Without the shell, a null process means nothing started.
            return process is not null || info.UseShellExecute;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
