/*
 * Keeps the licence credentials, a device token and its certificate, as one JSON string written by
 * SecretJson. PlatformSecretStore puts that string in the system keyring through the secret-tool
 * command, or in secrets.json under the given directory. Load tries the keyring and then the file.
 * Save removes the file once the keyring accepts the string, and otherwise writes the file. Clear
 * asks secret-tool to clear the entry and then deletes the file. Setting CYVOFEN_NO_KEYRING to "1"
 * skips the keyring in all three. MemorySecretStore keeps the value in a field instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Cyvofen.Windows.Licensing;

/// <summary>
/// Where the licence holder's credentials live.
/// </summary>
public interface ISecretStore
{
    LicenceSecrets? Load();
    void Save(LicenceSecrets secrets);
    void Clear();
}

/// <summary>The device token and the certificate it last earned.</summary>
public sealed record LicenceSecrets(string DeviceToken, string Certificate);

/// <summary>The system keyring through <c>secret-tool</c>, with a user-only file as the
/// fallback when no keyring is available.</summary>
public sealed class PlatformSecretStore : ISecretStore
{
    private string directory;

    public PlatformSecretStore(string directory)
    {
        this.directory = directory;
    }

    private string FilePath => Path.Combine(directory, "secrets.json");

    private static bool KeyringDisabled =>
        Environment.GetEnvironmentVariable("CYVOFEN_NO_KEYRING") == "1";

    public LicenceSecrets? Load()
    {
        // A keyring entry that is missing, unreadable, or lacking either field falls through to
        // the file, so credentials saved while no keyring was available still load.
        if (!KeyringDisabled && RunSecretTool("lookup", null, out var json))
        {
            var fromKeyring = SecretJson.Read(json);
            if (fromKeyring is not null)
            {
                return fromKeyring;
            }
        }
        try
        {
            // A missing file, blank or malformed JSON, and an IOException all give null.
            return File.Exists(FilePath) ? SecretJson.Read(File.ReadAllText(FilePath)) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public void Save(LicenceSecrets secrets)
    {
        var json = SecretJson.Write(secrets);
        if (!KeyringDisabled && RunSecretTool("store", json, out _))
        {
            // After the keyring accepts the secret, the file copy is removed so the credentials
            // live in one place.
            TryDeleteFile();
            return;
        }
        Directory.CreateDirectory(directory);
        var temp = FilePath + ".tmp";
        // CreateNew fails if a leftover .tmp exists, so any earlier one is deleted first.
        File.Delete(temp);
        // The temporary file is created with owner-only read and write permission. Moving it over
        // secrets.json replaces the old file in one step, so an interrupted write leaves the
        // previous credentials in place.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        };
        using (var stream = new FileStream(temp, options))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(json);
        }
        File.Move(temp, FilePath, true);
    }

    public void Clear()
    {
        if (!KeyringDisabled)
        {
            RunSecretTool("clear", null, out _);
        }
        TryDeleteFile();
    }

    private void TryDeleteFile()
    {
        try { File.Delete(FilePath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns true only when secret-tool exits with code 0 within 20 seconds. A program that
    /// cannot be started yields false, and so does a run that times out and is killed.
    /// </summary>
    private static bool RunSecretTool(string verb, string? payload, out string output)
    {
        output = "";
        var info = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        info.ArgumentList.Add(verb);
        if (verb == "store")
        {
            info.ArgumentList.Add("--label=Cyvofen licence");
        }
        // These are two attribute name/value pairs, and the same pairs are used for lookup, store
        // and clear, so all three address the same entry.
        foreach (var attribute in new[] { "application", "com.cyvofen.Cyvofen", "kind", "licence" })
        {
            info.ArgumentList.Add(attribute);
        }
        try
        {
            using var process = Process.Start(info);
            if (process is null)
            {
                return false;
            }
            // Both output pipes are drained asynchronously before waiting, so a child that fills a
            // pipe cannot block and stall WaitForExit. Stderr is read and then discarded.
            var stdout = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (payload is not null)
            {
                process.StandardInput.Write(payload);
            }
            // Closing stdin ends the input: store reads the secret from it, while lookup and clear
            // get an empty stream.
            process.StandardInput.Close();
            if (!process.WaitForExit(20000))
            {
                try { process.Kill(true); }
                catch (InvalidOperationException) { }
                return false;
            }
            output = stdout.GetAwaiter().GetResult();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}

/// <summary>In-process store: tests, and CI where there is no keyring.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    public LicenceSecrets? Value;
    public LicenceSecrets? Load() => Value;
    public void Save(LicenceSecrets secrets) => Value = secrets;
    public void Clear() => Value = null;
}

internal static class SecretJson
{
    public static string Write(LicenceSecrets s) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["device_token"] = s.DeviceToken,
            ["certificate"] = s.Certificate
        });

    /// <summary>
    /// Any missing key or empty value gives null, e.g. {"device_token":"","certificate":"x"}. A
    /// non-string value makes deserialisation throw, which is also caught and turned into null.
    /// </summary>
    public static LicenceSecrets? Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            return map is not null &&
                map.TryGetValue("device_token", out var token) &&
                map.TryGetValue("certificate", out var cert) &&
                token.Length > 0 && cert.Length > 0
                    ? new LicenceSecrets(token, cert)
                    : null;
        }
        catch (JsonException) { return null; }
    }
}
