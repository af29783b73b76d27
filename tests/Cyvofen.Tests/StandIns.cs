/*
 * Sets up what the tests run against: the real App on Avalonia's headless platform and local HTTP
 * servers from the stubs folder, each started as a child dotnet run process. It also provides
 * helpers that build the shell, its window, an imported playlist, a recording xdg-open and a
 * polling wait. The provider and licence servers start on first request, and every later caller
 * awaits the same task. Most tests build on ImportAsync, which needs the provider server, and on
 * Until, which every wait here uses.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Cyvofen.Tests;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace Cyvofen.Tests;

// The real App (so the views find their resources) on Avalonia's headless platform.
public static class TestApp
{
    /// <summary>
    /// With UseHeadlessDrawing off, headless windows render through Skia, so text and layout are
    /// measured for real.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Cyvofen.Windows.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

// The stand-ins of stubs/, each started once per test run on a free port of 127.0.0.1.
internal static class StandIns
{
    /// <summary>
    /// Lazy caches the Task itself, so a server starts only once even when several tests ask at the
    /// same time. A failed start stays failed for the rest of the run.
    /// </summary>
    private static readonly Lazy<Task<string>> Provider = new(() => StartAsync("provider", "/player_api.php"));
    private static readonly Lazy<Task<string>> Licence = new(() => StartAsync("licence", "/pricing"));

    public static Task<string> ProviderAsync() => Provider.Value;
    public static Task<string> LicenceAsync() => Licence.Value;

    public static string RepoRoot { get; } = FindRoot();

    private static string FindRoot()
    {
        // Walks up from the build output until it finds a directory that holds stubs.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs"))) directory = directory.Parent!;
        return directory.FullName;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener stops on return, which leaves that
        // number free for the server to bind.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<string> StartAsync(string name, string probe, params string[] options)
    {
        var port = FreePort();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each argument as it is, with no quoting. Extra options follow the
        // port, after the -- that separates them from dotnet run's own arguments.
        foreach (var argument in new[] { "run", "--project", Path.Combine(RepoRoot, "stubs", name), "--", "--port", port.ToString() }.Concat(options))
            start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        // Both output streams are redirected, so they are read and discarded; otherwise a full
        // pipe could stall the server.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // dotnet run starts the server as a child process, so the whole process tree is killed
        // when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(entireProcessTree: true); } catch { } };
        var url = $"http://127.0.0.1:{port}";
        using var http = new HttpClient();
        // Polls every 250 ms for up to three minutes. Any response, whatever its status, means the
        // server is up, since GetAsync throws HttpRequestException only when no answer comes.
        for (var deadline = DateTime.UtcNow.AddMinutes(3); DateTime.UtcNow < deadline; await Task.Delay(250))
        {
            if (process.HasExited) throw new InvalidOperationException($"The {name} stand-in stopped ({process.ExitCode}).");
            try { await http.GetAsync(url + probe); return url; }
            catch (HttpRequestException) { }
        }
        throw new TimeoutException($"The {name} stand-in did not start.");
    }

    // The shell as App joins it, on the given database (a new one by default).
    public static MainWindowViewModel Shell(CyvofenDatabase? database = null, Cyvofen.Windows.Licensing.LicenceGate? licence = null)
    {
        // Uses a new database file under the run's folder unless one is given; licence may stay
        // null.
        database ??= new CyvofenDatabase(TestData.NewDatabasePath());
        var credentials = new CredentialStore();
        return new MainWindowViewModel(database, new PlaylistService(database, credentials), credentials, licence);
    }

    // The shell in its window, behind the gate through the licence view model's own preview hook once its first check ends.
    public static async Task<Cyvofen.Windows.MainWindow> WindowAsync(MainWindowViewModel shell)
    {
        var window = new Cyvofen.Windows.MainWindow { DataContext = shell };
        window.Show();
        await Until(() => !shell.Licence.IsChecking);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs(); // the check's last screen update, which would undo the preview
        shell.Licence.PreviewScreen(LicenceScreen.None);
        return window;
    }

    // A playlist imported from the provider stand-in into a new database, as the app's PlaylistService does it.
    public static async Task<Imported> ImportAsync(string user = "demo")
    {
        var url = await ProviderAsync();
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        var credentials = new CredentialStore();
        var playlists = new PlaylistService(database, credentials);
        // The user name doubles as the password.
        var id = await playlists.AddPlaylistAsync("Demo", url, user, user);
        // Waits up to two minutes for the import to end in any final state, error included, then
        // selects the playlist.
        await Until(() => database.GetPlaylist(id)!.SyncState is "ready" or "error" or "interrupted", TimeSpan.FromMinutes(2));
        database.SelectPlaylist(id);
        return new Imported(database, playlists, credentials, id, url);
    }

    // The user's browser: an xdg-open put first on PATH while `run` runs; the recorder appends each URL to the file it is given.
    public const string Recorder = "#!/bin/sh\necho \"$1\" >> \"$OUT\"\n";

    public static async Task<T> WithBrowser<T>(string script, Func<string, Task<T>> run)
    {
        var folder = Directory.CreateTempSubdirectory("browser").FullName;
        var browser = Path.Combine(folder, "xdg-open");
        // The literal $OUT in the script text is replaced with the output file's path before the
        // shell ever runs the script.
        File.WriteAllText(browser, script.Replace("$OUT", Path.Combine(folder, "opened")));
        // Mode 755: everyone may run the script, and only its owner may write it.
        File.SetUnixFileMode(browser, (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so everything this process starts finds the recording xdg-open
        // first until run ends. The finally block restores the old value even if run throws.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try { return await run(Path.Combine(folder, "opened")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    public static async Task<string[]> Opened(string file, int count)
    {
        // Waits until the recorder has written at least count lines.
        await Until(() => File.Exists(file) && File.ReadAllLines(file).Length >= count);
        return File.ReadAllLines(file);
    }

    public static async Task Until(Func<bool> condition, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        // The condition is tested before the deadline, so a condition that is already true returns
        // at once. Otherwise it is polled every 50 ms until the timeout, 30 s by default, and then
        // a TimeoutException is thrown.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// Id is the imported playlist's id in Database; Url is the address of the provider server the
/// playlist came from.
/// </summary>
internal sealed record Imported(CyvofenDatabase Database, PlaylistService Playlists, CredentialStore Credentials, long Id, string Url);
