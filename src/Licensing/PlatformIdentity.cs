using System;
using System.IO;

namespace Cyvofen.Windows.Licensing;

/// <summary>A stable hardware identity for this machine.</summary>
public static class PlatformIdentity
{
    /// <summary>The systemd or D-Bus machine id, falling back to the host name.</summary>
    public static string HardwareId()
    {
        // The paths are tried in order, and an empty file falls through to the next. Where neither
        // exists, as on Windows, the machine name is used, so renaming the machine changes the
        // hash.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                var id = File.ReadAllText(path).Trim();
                if (id.Length > 0)
                {
                    return id;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return Environment.MachineName;
    }
}
