using System.Runtime.CompilerServices;

namespace Cyvofen.Tests;

// Every test run keeps the app's data (settings, database, artwork, log) in a folder of its own.
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cyvofen-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Isolate()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public static string NewDatabasePath() => Path.Combine(Root, Guid.NewGuid().ToString("N") + ".sqlite");
}
