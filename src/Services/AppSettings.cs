/*
 * Holds the user's preferences in one shared instance, loaded from settings.json on first use and
 * rewritten whole after each property change. Every setter goes through Set, which ignores an
 * unchanged value and otherwise saves, then raises PropertyChanged. The _loading flag stops both
 * the save and the event while deserialization fills the properties or while ResetToDefaults
 * copies values. Load and Save log failures to StartupDiagnostics instead of throwing, so a
 * missing or unreadable file gives the defaults.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvofen.Windows.Services;

// User preferences, kept as JSON under LocalApplicationData/Cyvofen and saved on every change.
public sealed class AppSettings : INotifyPropertyChanged, IJsonOnDeserializing, IJsonOnDeserialized
{
    /// <summary>
    /// The path is fixed when the type initializes; Save creates the folder when it is missing.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvofen", "settings.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Load creates this instance once, when the type is first used; a missing file, a JSON null or
    /// malformed content gives a fresh instance with the field defaults below.
    /// </summary>
    public static AppSettings Current { get; } = Load();
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool _loading;

    /// <summary>
    /// These initializers are the defaults. Deserialization overwrites only the properties present
    /// in the file, and ResetToDefaults compares against a new instance built from these values.
    /// </summary>
    private bool _sidebarCollapsed, _confirmExit = true, _resumePlayback = true, _keepWatchHistory = true, _muted;
    private bool _subtitlesByDefault, _autoPlayNextEpisode = true, _autoRefreshEpg = true, _autoRefreshPlaylist = true;
    private bool _showChannelNumbers = true, _sortCategoriesByLanguage, _hardwareDecoding = true, _animationsEnabled = true;
    private string _startPage = "home", _lastPage = "home", _externalPlayer = "", _preferredSubtitleLanguage = "";
    private string _preferredAudioLanguage = "", _posterSize = "medium", _liveLayout = "list", _deinterlace = "auto";
    private int _seekStepSeconds = 10, _volume = 100, _networkCachingMs = 1500, _osdTimeoutSeconds = 3;
    private int _playlistRefreshHours = 24, _epgRefreshHours = 12;

    public bool SidebarCollapsed { get => _sidebarCollapsed; set => Set(ref _sidebarCollapsed, value); }
    public string StartPage { get => _startPage; set => Set(ref _startPage, value); }
    public string LastPage { get => _lastPage; set => Set(ref _lastPage, value); }
    public bool ConfirmExit { get => _confirmExit; set => Set(ref _confirmExit, value); }
    public bool AnimationsEnabled { get => _animationsEnabled; set => Set(ref _animationsEnabled, value); }
    public int OsdTimeoutSeconds { get => _osdTimeoutSeconds; set => Set(ref _osdTimeoutSeconds, value); }
    public bool ResumePlayback { get => _resumePlayback; set => Set(ref _resumePlayback, value); }
    public bool KeepWatchHistory { get => _keepWatchHistory; set => Set(ref _keepWatchHistory, value); }
    public int SeekStepSeconds { get => _seekStepSeconds; set => Set(ref _seekStepSeconds, value); }
    public int Volume { get => _volume; set => Set(ref _volume, value); }
    public bool Muted { get => _muted; set => Set(ref _muted, value); }
    /// <summary>
    /// String setters turn null into a fallback, so neither a JSON null nor a null binding leaves
    /// these properties null.
    /// </summary>
    public string ExternalPlayer { get => _externalPlayer; set => Set(ref _externalPlayer, value ?? ""); }
    public string PreferredAudioLanguage { get => _preferredAudioLanguage; set => Set(ref _preferredAudioLanguage, value ?? ""); }
    public string PreferredSubtitleLanguage { get => _preferredSubtitleLanguage; set => Set(ref _preferredSubtitleLanguage, value ?? ""); }
    public bool SubtitlesByDefault { get => _subtitlesByDefault; set => Set(ref _subtitlesByDefault, value); }
    public bool AutoPlayNextEpisode { get => _autoPlayNextEpisode; set => Set(ref _autoPlayNextEpisode, value); }
    public bool AutoRefreshEpg { get => _autoRefreshEpg; set => Set(ref _autoRefreshEpg, value); }
    public bool AutoRefreshPlaylist { get => _autoRefreshPlaylist; set => Set(ref _autoRefreshPlaylist, value); }
    public int PlaylistRefreshHours { get => _playlistRefreshHours; set => Set(ref _playlistRefreshHours, value); }
    public int EpgRefreshHours { get => _epgRefreshHours; set => Set(ref _epgRefreshHours, value); }
    public int NetworkCachingMs { get => _networkCachingMs; set => Set(ref _networkCachingMs, value); }
    public string PosterSize { get => _posterSize; set => Set(ref _posterSize, value ?? "medium"); }
    public string LiveLayout { get => _liveLayout; set => Set(ref _liveLayout, value ?? "list"); }
    public bool ShowChannelNumbers { get => _showChannelNumbers; set => Set(ref _showChannelNumbers, value); }
    public bool SortCategoriesByLanguage { get => _sortCategoriesByLanguage; set => Set(ref _sortCategoriesByLanguage, value); }
    public bool HardwareDecoding { get => _hardwareDecoding; set => Set(ref _hardwareDecoding, value); }
    public string Deinterlace { get => _deinterlace; set => Set(ref _deinterlace, value ?? "auto"); }

    public void ResetToDefaults()
    {
        // A fresh instance serves as the reference; building it doesn't save, since Set runs only
        // when a property is assigned.
        var defaults = new AppSettings();
        // Collects the writable properties whose values differ from the defaults, comparing boxed
        // ints and bools by value with object Equals. The list is taken before anything changes,
        // so it names exactly what the reset alters.
        var changed = typeof(AppSettings).GetProperties().Where(p => p.CanWrite && !Equals(p.GetValue(this), p.GetValue(defaults))).ToList();
        // While _loading is set, each SetValue passes through Set without saving or notifying, so
        // the file is written once instead of once per property.
        _loading = true;
        foreach (var property in changed)
            property.SetValue(this, property.GetValue(defaults));
        _loading = false;
        Save();
        // Notifications follow the save, one per changed property, so listeners find the file
        // already matching.
        foreach (var property in changed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property.Name));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns here, with no write and no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // While loading, the field is updated but nothing is saved or raised.
        if (_loading) return;
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // The file's values are set without a save each: nothing is written while it is read.
    void IJsonOnDeserializing.OnDeserializing() => _loading = true;
    /// <summary>
    /// If deserialization throws partway, this never runs, but Load then discards that instance and
    /// uses a new one.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() => _loading = false;

    private static AppSettings Load()
    {
        AppSettings? settings = null;
        // A JSON null yields null, and malformed or unreadable content throws and is logged; both
        // fall through to the defaults.
        try { if (File.Exists(FilePath)) settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json); }
        catch (Exception ex) { StartupDiagnostics.Write("settings load", ex); }
        return settings ?? new AppSettings();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole object is serialized each time; if the write fails it is logged, and the
            // in-memory values stay as set.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { StartupDiagnostics.Write("settings save", ex); }
    }
}
