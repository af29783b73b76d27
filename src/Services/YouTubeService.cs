/*
 * Opens YouTube pages in the system's default handler for web links through shell execution.
 * Search queries are trimmed and URL-escaped before they go into the address.
 */
using System;
using System.Diagnostics;

namespace Cyvofen.Windows.Services;

public sealed class YouTubeService
{
    public void OpenHome() => Open("https://www.youtube.com/");

    public void Search(string query) => Open($"https://www.youtube.com/results?search_query={Uri.EscapeDataString(query.Trim())}");

    public void OpenHistory() => Open("https://www.youtube.com/feed/history");

    static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
