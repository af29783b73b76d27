using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cyvofen.Windows.Services;

public sealed class CredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Cyvofen Xtream credentials");
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "credentials");
    private readonly ConcurrentDictionary<string, (string ServerUrl, string Username, string Password)> _cache = new();

    public CredentialStore()
    {
        Directory.CreateDirectory(_root);
    }

    public string Save(string serverUrl, string username, string password)
    {
        var reference = Guid.NewGuid().ToString("N");
        var plain = Encoding.UTF8.GetBytes($"{serverUrl}\n{username}\n{password}");
        File.WriteAllBytes(PathFor(reference), ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        _cache[reference] = (serverUrl, username, password);
        return reference;
    }

    public (string ServerUrl, string Username, string Password) Read(string reference)
    {
        if (_cache.TryGetValue(reference, out var credentials)) return credentials;
        var path = PathFor(reference);
        if (!File.Exists(path))
            throw new InvalidOperationException("The saved login for this playlist is missing. Edit the playlist and sign in again.");
        byte[] plain;
        try
        {
            plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException(
                "The saved login can't be read by this Windows account. Edit the playlist and sign in again.");
        }
        var parts = Encoding.UTF8.GetString(plain).Split('\n', 3);
        if (parts.Length != 3) throw new InvalidDataException("The saved playlist credentials are invalid.");
        return _cache[reference] = (parts[0], parts[1], parts[2]);
    }

    public void Delete(string reference)
    {
        _cache.TryRemove(reference, out _);
        try { File.Delete(PathFor(reference)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private string PathFor(string reference)
    {
        if (!Guid.TryParseExact(reference, "N", out _))
            throw new InvalidDataException("Invalid credential reference.");
        return Path.Combine(_root, $"{reference}.bin");
    }
}
