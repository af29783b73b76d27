using System.Runtime.CompilerServices;

namespace Cyvofen.Tests;

// Every test run keeps the app's data (settings, database, artwork, log) in a folder of its own.
internal static class TestData
{
    /// <summary>
    /// The process id keeps concurrent test runs apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cyvofen-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs before any test code, so the app reads these variables from the start.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // Until a test points it at the licence stand-in, the licence server is a closed port of this machine.
        Environment.SetEnvironmentVariable("CYVOFEN_LICENCE_API", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("CYVOFEN_NO_KEYRING", "1");
    }

    /// <summary>
    /// A fresh GUID gives each call its own empty database file.
    /// </summary>
    public static string NewDatabasePath() => Path.Combine(Root, Guid.NewGuid().ToString("N") + ".sqlite");
}
