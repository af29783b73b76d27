/*
 * Formats account data for display: a device entry with a fallback name and a detail line made
 * from a platform label and a relative last-seen time, plus a record describing a purchasable
 * plan.
 */
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Cyvofen.Linux.Data;
using Cyvofen.Linux.Licensing;

namespace Cyvofen.Linux.ViewModels;

public sealed class DeviceChoice
{
    public DeviceChoice(DeviceSummary device)
    {
        Id = device.Id;
        Name = string.IsNullOrWhiteSpace(device.Name) ? "Unnamed device" : device.Name;
        Detail = PlatformLabel(device.Platform) + " · " + LastSeen(device.LastSeenAt);
    }

    public string Id { get; }
    public string Name { get; }
    public string Detail { get; }

    /// <summary>
    /// Known platform codes get readable names, an empty code becomes "Device", and any unknown
    /// code is shown as given.
    /// </summary>
    private static string PlatformLabel(string p) => p switch
    {
        "android-tv" => "Android TV",
        "fire-tv" => "Fire TV",
        "android-phone" => "Android phone",
        "android-tablet" => "Android tablet",
        "windows" => "Windows",
        "macos" => "Mac",
        "linux" => "Linux",
        "" => "Device",
        _ => p
    };

    private static string LastSeen(string iso)
    {
        // An empty or unparseable timestamp reads "never seen", and one without an offset counts
        // as UTC. 90 minutes ago gives "last seen 1 h ago"; a day or more shows the local date.
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var seen))
            return "never seen";
        var ago = DateTimeOffset.UtcNow - seen;
        if (ago < TimeSpan.FromMinutes(2)) return "active just now";
        if (ago < TimeSpan.FromHours(1)) return $"last seen {(int)ago.TotalMinutes} min ago";
        if (ago < TimeSpan.FromDays(1)) return $"last seen {(int)ago.TotalHours} h ago";
        return $"last seen {seen.ToLocalTime():d MMM yyyy}";
    }
}

public sealed record PlanOption(string Key, string Name, string Price, string Period, string? Badge)
{
    /// <summary>
    /// Only null hides the badge; an empty string still counts as having one.
    /// </summary>
    public bool HasBadge => Badge != null;
}
