/*
 * Holds one grid row's content items; the observable collection notifies bound views when items
 * change.
 */
using System.Collections.ObjectModel;
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels;

public sealed class CatalogueGridRow
{
    public ObservableCollection<ContentItem> Items { get; } = new();
}
