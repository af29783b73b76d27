/*
 * Keeps the ChannelList list box's selection and the CatalogueViewModel's SelectedItem in step
 * both ways, and turns double-taps and the Enter and Escape keys into view-model commands. A
 * data-context change or re-attachment subscribes to the view model's PropertyChanged, and
 * detaching drops that subscription. Selection changes from the model are written into the list
 * under the _syncing flag, so the list's resulting SelectionChanged event is not sent back as a
 * Select command.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class LiveBrowserView : UserControl
{
    private CatalogueViewModel? _vm;
    /// <summary>
    /// True only while SyncSelection writes the list's selection, so OnListSelectionChanged can
    /// ignore that echo.
    /// </summary>
    private bool _syncing;

    public LiveBrowserView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as CatalogueViewModel);
        // The final true means double-taps already marked handled by child controls still reach
        // OnDoubleTapped.
        AddHandler(InputElement.DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Bubble, true);
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);

        // Source listbox -> VM
        if (this.FindControl<ListBox>("ChannelList") is { } list)
        {
            list.SelectionChanged += OnListSelectionChanged;
        }
    }

    void Attach(CatalogueViewModel? vm)
    {
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = vm;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmChanged;
            SyncSelection();
        }
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribe so this control doesn't keep growing its handler list and leak itself
        // via the VM's PropertyChanged delegate every time the panel is re-added.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (_vm is not null)
        {
            // Removing before adding leaves exactly one subscription, even when Attach already
            // subscribed before the control joined the tree.
            _vm.PropertyChanged -= OnVmChanged;
            _vm.PropertyChanged += OnVmChanged;
            SyncSelection();
        }
    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CatalogueViewModel.SelectedItem))
            SyncSelection();
    }

    void SyncSelection()
    {
        if (_vm is null) return;
        if (this.FindControl<ListBox>("ChannelList") is not { } list) return;

        _syncing = true;
        try
        {
            var target = _vm.SelectedItem;
            // A selected item that is not in Items clears the list's selection instead of being
            // set on it.
            list.SelectedItem = (target is not null && _vm.Items.Contains(target)) ? target : null;
        }
        finally { _syncing = false; }
    }

    void OnListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        // Only the first added item is forwarded, and a selection cleared to nothing leaves the
        // view model's selection unchanged.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ContentItem item)
            _vm.SelectCommand.Execute(item);
    }

    void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm is null || e.Source is not Visual src) return;
        // Let the in-card icon buttons handle their own clicks.
        if (src.FindAncestorOfType<Button>(true)?.Classes.Contains("icon-sm") == true) return;
        // Walk OUT from the tapped source (not from the list) so the double-tap always
        // targets the exact card under the cursor, not the list's highlighted item.
        for (Visual? v = src; v is not null; v = v.GetVisualParent())
        {
            // The nearest ancestor whose DataContext is a ContentItem wins; if none is found,
            // nothing plays and the event stays unhandled.
            if (v.DataContext is ContentItem item)
            {
                _vm.PlayCommand.Execute(item);
                e.Handled = true;
                break;
            }
        }
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys raised from a text box are left to it, so Enter and Escape are not taken over
        // there.
        if (_vm is null || e.Source is TextBox) return;
        if (e.Key == Key.Enter && _vm.SelectedItem is { } item)
        {
            _vm.PlayCommand.Execute(item);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _vm.IsDetailOpen)
        {
            // Escape acts only while IsDetailOpen; otherwise the key stays unhandled.
            _vm.CloseDetailCommand.Execute(null);
            e.Handled = true;
        }
    }
}
