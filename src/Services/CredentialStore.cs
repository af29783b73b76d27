/*
 * Saves a server URL, username and password under a random reference and returns that reference
 * for callers to keep. On Windows the values are joined with newlines, encrypted with DPAPI for
 * the current user and written to one file per reference. Elsewhere they go to the desktop keyring
 * as a JSON array through secret-tool. Read and Delete take the same reference back, and a
 * per-instance cache answers repeat reads without touching disk or keyring. References are checked
 * to be 32 hex digits before they reach a path or a process argument.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cyvofen.Windows.Services;

public sealed class CredentialStore
{
    /// <summary>
    /// Mixed into both Protect and Unprotect. A file written with one value cannot be opened with
    /// another, and Read reports that failure as an unreadable login.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Cyvofen Xtream credentials");
    /// <summary>
    /// A per-user folder under local application data, holding one ".bin" file per reference.
    /// </summary>
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "credentials");
    /// <summary>
    /// Shared across threads. It is filled by Save and by the first Read, and each entry is removed
    /// by Delete.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ServerUrl, string Username, string Password)> _cache = new();

    public CredentialStore()
    {
        // Only the Windows path uses this folder. CreateDirectory does nothing when the folder
        // already exists.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_root);
    }

    public string Save(string serverUrl, string username, string password)
    {
        // The "N" format gives 32 hex digits without hyphens, the only form PathFor and Run
        // accept.
        var reference = Guid.NewGuid().ToString("N");
        // The Windows plaintext is "url\nuser\npassword" in UTF-8, encrypted so that only the same
        // Windows user can decrypt it.
        if (!OperatingSystem.IsWindows()) Run(reference, JsonSerializer.Serialize<string[]>([serverUrl, username, password]));
        else File.WriteAllBytes(PathFor(reference), ProtectedData.Protect(Encoding.UTF8.GetBytes($"{serverUrl}\n{username}\n{password}"), Entropy, DataProtectionScope.CurrentUser));
        // The entry is cached only after the write succeeded, so a failed save leaves nothing in
        // memory.
        _cache[reference] = (serverUrl, username, password);
        return reference;
    }

    public (string ServerUrl, string Username, string Password) Read(string reference)
    {
        // A cached entry is returned even if the stored copy has since changed or been removed.
        if (_cache.TryGetValue(reference, out var credentials)) return credentials;
        if (!OperatingSystem.IsWindows())
        {
            var values = JsonSerializer.Deserialize<string[]>(Run(reference));
            // Any keyring value other than a three-string array is rejected. Non-JSON output
            // throws from Deserialize instead.
            if (values is not { Length: 3 }) throw new InvalidDataException("The saved playlist credentials are invalid.");
            return _cache[reference] = (values[0], values[1], values[2]);
        }
        var path = PathFor(reference);
        // A missing file becomes an instruction to sign in again rather than a file-not-found
        // error.
        if (!File.Exists(path))
            throw new InvalidOperationException("The saved login for this playlist is missing. Edit the playlist and sign in again.");
        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Decryption fails, for example, under another Windows account or with a different
            // Entropy value. It is reported as a login this account can't read.
            throw new InvalidOperationException(
                "The saved login can't be read by this Windows account. Edit the playlist and sign in again.");
        }
        var parts = Encoding.UTF8.GetString(plain).Split('\n', 3);
        if (parts.Length != 3) throw new InvalidDataException("The saved playlist credentials are invalid.");
        return _cache[reference] = (parts[0], parts[1], parts[2]);
    }

    public void Delete(string reference)
    {
        // The cache entry is removed first, so it is gone even when the deletion below throws.
        _cache.TryRemove(reference, out _);
        if (!OperatingSystem.IsWindows()) { Run(reference, clear: true); return; }
        // File.Delete does not throw for a missing file, and I/O and access errors are ignored, so
        // a failed removal leaves the encrypted file behind without notice.
        try { File.Delete(PathFor(reference)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string PathFor(string reference)
    {
        // Rejects anything but 32 hex digits, so the reference can never add separators or ".." to
        // the path.
        if (!Guid.TryParseExact(reference, "N", out _))
            throw new InvalidDataException("Invalid credential reference.");
        return Path.Combine(_root, $"{reference}.bin");
    }

    // Elsewhere than Windows the login is kept by the Secret Service, through secret-tool.
    private static string Run(string reference, string? payload = null, bool clear = false)
    {
        if (!Guid.TryParseExact(reference, "N", out _)) throw new InvalidDataException("Invalid credential reference.");
        var start = new ProcessStartInfo("secret-tool") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // Picks one mode word: clear if requested, store when a payload is given, otherwise
        // lookup.
        start.ArgumentList.Add(clear ? "clear" : payload is null ? "lookup" : "store");
        if (payload is not null) start.ArgumentList.Add("--label=Cyvofen playlist");
        // The same attribute pairs identify the item in every mode, so the reference alone finds
        // it again.
        foreach (var attribute in new[] { "application", "com.cyvofen.Cyvofen", "reference", reference }) start.ArgumentList.Add(attribute);
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException();
            var output = process.StandardOutput.ReadToEndAsync();
            // Drain stderr should Secret Service return diagnostics. A full
            // stderr pipe must not stop stdout from reaching EOF.
            _ = process.StandardError.ReadToEndAsync();
            // The secret goes over stdin, never the command line. Closing stdin also ends input
            // for lookup and clear.
            if (payload is not null) process.StandardInput.Write(payload);
            process.StandardInput.Close();
            // After one minute the child and its descendants are killed and the caller is told to
            // unlock the keyring.
            if (!process.WaitForExit(60_000))
            {
                process.Kill(entireProcessTree: true);
                throw new InvalidOperationException("Unlock your desktop keyring, then try again.");
            }
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Unlock your desktop keyring, then try again. Cyvofen requires a Secret Service provider such as GNOME Keyring.");
            // Stdout is collected only after exit, and the trailing newline is removed so the JSON
            // parses.
            return output.GetAwaiter().GetResult().TrimEnd('\r', '\n');
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start raises this exception when secret-tool cannot be launched, for example
            // when it is not installed.
            throw new InvalidOperationException("Install libsecret and a Secret Service provider (GNOME Keyring), then sign in again.");
        }
    }
}
