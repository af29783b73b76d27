using System.Collections.ObjectModel;
using Cyvofen.Linux.Models;

namespace Cyvofen.Linux.ViewModels;

public sealed class CatalogueGridRow
{
    /// <summary>
    /// Starts empty and raises change notifications as items are added or removed.
    /// </summary>
    public ObservableCollection<ContentItem> Items { get; } = [];
}
