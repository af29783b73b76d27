/*
 * Maps each image URL to a file named by the SHA-1 hex of the URL's UTF-8 bytes and downloads that
 * file on the first request. Concurrent requests for the same missing file share one download task
 * through Pending. The entry is removed when the task ends, whether it succeeded or failed, so a
 * failed URL is tried again on a later call.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Cyvofen.Windows.Services;

// Logos and posters, downloaded once into LocalApplicationData/Cyvofen/artwork (the folder Settings measures and clears).
public sealed class ArtworkCache
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, Task<string?>> Pending = new();

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "artwork");

    // The local file for an image URL, or null when it can't be had.
    public Task<string?> GetAsync(string url)
    {
        var path = Path.Combine(Folder, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))));
        if (File.Exists(path)) return Task.FromResult<string?>(path);
        return Pending.GetOrAdd(path, _ => DownloadAsync(url, path));
    }

    private static async Task<string?> DownloadAsync(string url, string path)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return null;
            var bytes = await Http.GetByteArrayAsync(uri);
            Directory.CreateDirectory(Folder);
            // The bytes are written to a .part file and then moved into place, so File.Exists in
            // GetAsync only finds complete files.
            var partial = path + ".part";
            await File.WriteAllBytesAsync(partial, bytes);
            File.Move(partial, path, overwrite: true);
            return path;
        }
        catch (Exception) { return null; }
        finally { Pending.TryRemove(path, out _); }
    }
}
