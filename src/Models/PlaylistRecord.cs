/*
 * Defines the data shapes for playlists, categories, catalogue items, programmes, the programme
 * guide and series episodes. ContentItem is the observable type. Its setters notify only on a real
 * change, and changing Now or Next also notifies the text properties built from them. Guide rows
 * pair a channel with blocks, and each block carries a programme plus a horizontal offset and
 * width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.Models;

public sealed record PlaylistRecord(
    long Id,
    string Name,
    string ServerUrl,
    string CredentialReference,
    string SyncState,
    int SyncProgress,
    double? LastSyncAt,
    string? LastError)
{
    /// <summary>
    /// A null, empty or whitespace-only LastError counts as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(LastError);
}

public sealed record CategoryRecord(
    CatalogueKind Kind,
    string ProviderId,
    string Name,
    int ItemCount,
    int Position,
    string? Language = null)
{
    /// <summary>
    /// Prefixes the provider id with the kind's API name, so a Movie with provider id 12 gives
    /// "movie:12".
    /// </summary>
    public string Id => $"{Kind.ApiName()}:{ProviderId}";
    /// <summary>
    /// N0 adds digit grouping for the current culture, so 1234 becomes 1,234 in English.
    /// </summary>
    public string DisplayName => $"{Name} · {ItemCount:N0}";
    public override string ToString() => DisplayName;
}

public sealed class ContentItem : INotifyPropertyChanged
{
    string? _subtitle;
    string? _synopsis;
    Programme? _now;
    Programme? _next;
    bool _isFavourite;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required string ProviderId { get; init; }
    public required CatalogueKind Kind { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get => _subtitle; set => SetProperty(ref _subtitle, value); }
    public string? Synopsis { get => _synopsis; set => SetProperty(ref _synopsis, value); }
    public string? CategoryId { get; init; }
    public string? EpgChannelId { get; init; }
    public string? ArtworkUrl { get; init; }
    public string? ContainerExtension { get; init; }
    public Programme? Now
    {
        get => _now;
        set
        {
            // NowText and NowSynopsis both read Now, so they are refreshed only when Now has
            // really changed.
            if (SetProperty(ref _now, value))
            {
                OnPropertyChanged(nameof(NowText));
                OnPropertyChanged(nameof(NowSynopsis));
            }
        }
    }
    public Programme? Next
    {
        get => _next;
        set { if (SetProperty(ref _next, value)) OnPropertyChanged(nameof(NextText)); }
    }
    public bool IsFavourite { get => _isFavourite; set => SetProperty(ref _isFavourite, value); }
    public string KindTitle => Kind.Title();
    public string NowText => Now is null ? "No programme data" : $"{TimeFormat.Range(Now.Start, Now.End)}  {Now.Title}";
    /// <summary>
    /// The null-forgiving operator holds because the whitespace check has already ruled out a null
    /// Description.
    /// </summary>
    public string NowSynopsis => string.IsNullOrWhiteSpace(Now?.Description) ? "No programme synopsis available." : Now.Description!;
    public string NextText => Next is null ? "Next programme unavailable" : $"{TimeFormat.Range(Next.Start, Next.End)}  {Next.Title}";

    /// <summary>
    /// Compares with the type's default equality. On a change it stores the value, notifies under
    /// the caller's property name and returns true, so callers can also notify dependent
    /// properties.
    /// </summary>
    bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed record Programme(string ChannelKey, string Title, string? Description, DateTimeOffset Start, DateTimeOffset End)
{
    /// <summary>
    /// The divisor is at least one second, so a zero or reversed span cannot divide by zero. For
    /// example, 15 minutes into a 60-minute show gives 0.25.
    /// </summary>
    public double Progress => Math.Clamp((DateTimeOffset.UtcNow - Start).TotalSeconds / Math.Max(1.0, (End - Start).TotalSeconds), 0, 1);
}

public sealed class GuideChannel
{
    public required string ProviderId { get; init; }
    public required string Name { get; init; }
    public string? EpgChannelId { get; init; }
    public string? ArtworkUrl { get; init; }
    public string? ContainerExtension { get; init; }
    public List<Programme> Programmes { get; set; } = [];
}

public sealed class GuideBlock
{
    public required Programme Programme { get; init; }
    public required double Left { get; init; }
    public required double Width { get; init; }
    public string TimeText => TimeFormat.Short(Programme.Start);
}

public sealed class GuideRow
{
    public required GuideChannel Channel { get; init; }
    public List<GuideBlock> Blocks { get; init; } = [];
}

public sealed class SeriesEpisode
{
    public required string SeriesId { get; init; }
    public required string ProviderId { get; init; }
    public int SeasonNumber { get; init; }
    public int EpisodeNumber { get; init; }
    public required string Title { get; init; }
    public string? Plot { get; init; }
    public string? ArtworkUrl { get; init; }
    public string? ContainerExtension { get; init; }
    public int? DurationSeconds { get; init; }
    /// <summary>
    /// Pads both numbers to two digits, so season 2 episode 5 "Pilot" gives "S02 E05  Pilot".
    /// </summary>
    public string DisplayTitle => $"S{SeasonNumber:00} E{EpisodeNumber:00}  {Title}";
}
