/*
 * Saves a server URL, username and password in the desktop keyring through the secret-tool command
 * and returns a random reference, which Read and Delete take later. The three values travel as a
 * JSON array on the child process's stdin, stored under an application attribute and the
 * reference. A per-instance cache spares repeat reads a process launch. Every keyring call goes
 * through Run, which checks the reference and waits up to a minute. Run turns launch failures,
 * timeouts and non-zero exits into InvalidOperationException messages meant for the user.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Cyvofen.Linux.Services;

public sealed class CredentialStore
{
    /// <summary>
    /// Shared by concurrent callers. It is filled by Save and by the first Read of a reference, and
    /// cleared per reference by Delete.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string ServerUrl, string Username, string Password)> _cache = new();

    public string Save(string serverUrl, string username, string password)
    {
        // The "N" format gives 32 hex digits without hyphens, the only form Run accepts.
        var reference = Guid.NewGuid().ToString("N");
        Run(reference, JsonSerializer.Serialize<string[]>([serverUrl, username, password]));
        // The entry is cached only after Run returned, so a failed store leaves nothing in memory.
        _cache[reference] = (serverUrl, username, password);
        return reference;
    }

    public (string ServerUrl, string Username, string Password) Read(string reference)
    {
        if (_cache.TryGetValue(reference, out var value)) return value;
        var json = Run(reference);
        var values = JsonSerializer.Deserialize<string[]>(json);
        // Anything but an array of exactly three strings is rejected. Output that is not JSON at
        // all makes Deserialize throw a JsonException instead.
        if (values is not { Length: 3 }) throw new InvalidDataException("The saved playlist credentials are invalid.");
        return _cache[reference] = (values[0], values[1], values[2]);
    }

    public void Delete(string reference)
    {
        // The keyring item is cleared first; if that throws, the cached copy survives.
        Run(reference, clear: true);
        _cache.TryRemove(reference, out _);
    }

    private static string Run(string reference, string? payload = null, bool clear = false)
    {
        if (!Guid.TryParseExact(reference, "N", out _)) throw new InvalidDataException("Invalid credential reference.");
        var start = new ProcessStartInfo("secret-tool") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // Picks one mode word: clear when asked, store when a payload is given, otherwise lookup.
        start.ArgumentList.Add(clear ? "clear" : payload is null ? "lookup" : "store");
        if (payload is not null) start.ArgumentList.Add("--label=Cyvofen playlist");
        // The same attribute pairs are used for store, lookup and clear, so the reference alone
        // finds the item again.
        foreach (var attribute in new[] { "application", "com.cyvofen.Cyvofen", "reference", reference }) start.ArgumentList.Add(attribute);
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException();
            var output = process.StandardOutput.ReadToEndAsync();
            // Drain stderr should Secret Service return diagnostics. A full
            // stderr pipe must not stop stdout from reaching EOF.
            _ = process.StandardError.ReadToEndAsync();
            // The secret goes over stdin, never the command line. Closing stdin also gives lookup
            // and clear an empty input.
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
            // parses as written.
            return output.GetAwaiter().GetResult().TrimEnd('\r', '\n');
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new InvalidOperationException("Install libsecret and a Secret Service provider (GNOME Keyring), then sign in again.");
        }
    }
}
