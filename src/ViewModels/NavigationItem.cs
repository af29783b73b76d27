/*
 * Holds small view-model shapes for toasts, playlist choices and navigation entries. ToastItem
 * turns its single Kind into one flag per kind for binding. PlaylistOption turns a record's sync
 * state into display text. NavigationItem can change only its selection after creation.
 */
using LibVLCSharp.Shared;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels;

public sealed class ToastItem
{
    public required string Message { get; init; }
    public ToastKind Kind { get; init; }

    public bool IsError => Kind == ToastKind.Error;
    public bool IsWarning => Kind == ToastKind.Warning;
    public bool IsSuccess => Kind == ToastKind.Success;
    public bool IsInfo => Kind == ToastKind.Info;
}

public sealed class PlaylistOption
{
    public required PlaylistRecord Record { get; init; }
    public bool IsActive { get; init; }

    public string Name => Record.Name;
    /// <summary>
    /// Known states map to labels: for example, "syncing" with progress 40 gives "Importing · 40%".
    /// Any other state text is shown unchanged.
    /// </summary>
    public string State => Record.SyncState switch
    {
        "ready" => "Ready",
        "syncing" => $"Importing · {Record.SyncProgress}%",
        "queued" => "Queued",
        "error" => "Needs attention",
        "interrupted" => "Interrupted",
        _ => Record.SyncState
    };
}


public sealed class NavigationItem : ObservableObject
{
    private bool _isSelected;

    public required string Key { get; init; }
    public required string Label { get; init; }
    public required Avalonia.Media.Geometry Icon { get; init; }
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
