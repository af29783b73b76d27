/*
 * Formats times and spans for display in local time, using the current culture.
 */
using System.Globalization;

namespace Cyvofen.Windows.Services;

// Times as the pages show them, in local time.
public static class TimeFormat
{
    public static string Short(DateTimeOffset time) => time.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);

    public static string Range(DateTimeOffset start, DateTimeOffset end) => $"{Short(start)} – {Short(end)}";

    public static string DayAndTime(DateTimeOffset time) =>
        time.ToLocalTime().ToString("ddd d MMM", CultureInfo.CurrentCulture) + ", " + Short(time);

    public static string Duration(TimeSpan span)
    {
        // Rounds to whole minutes and clamps negative spans to zero; e.g. 125.6 minutes becomes
        // 126 and shows "2 h 06 min", while 45 shows "45 min".
        var minutes = (int)Math.Round(Math.Max(0, span.TotalMinutes));
        return minutes >= 60 ? $"{minutes / 60} h {minutes % 60:00} min" : $"{minutes} min";
    }

    public static string Remaining(DateTimeOffset end) => Duration(end - DateTimeOffset.Now) + " left";

    public static string Relative(DateTimeOffset time)
    {
        var span = DateTimeOffset.Now - time;
        // Picks the largest unit that fits and truncates; e.g. 90 minutes ago gives "1 h ago", and
        // a time 3 days ahead gives "in 3 d".
        var text = Math.Abs(span.TotalMinutes) < 1 ? "moments"
            : Math.Abs(span.TotalHours) < 1 ? $"{(int)Math.Abs(span.TotalMinutes)} min"
            : Math.Abs(span.TotalDays) < 1 ? $"{(int)Math.Abs(span.TotalHours)} h"
            : $"{(int)Math.Abs(span.TotalDays)} d";
        return span < TimeSpan.Zero ? "in " + text : text + " ago";
    }
}
