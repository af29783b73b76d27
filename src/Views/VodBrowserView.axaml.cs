/*
 * Follows the CatalogueViewModel set as DataContext, so that when its IsDetailOpen turns true,
 * focus moves into the "Detail" control after pending input work, and Escape runs
 * CloseDetailCommand while the detail is open. Attach unhooks the old view model before hooking
 * the new one.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class VodBrowserView : UserControl
{
    private CatalogueViewModel? _vm;

    public VodBrowserView()
    {
        InitializeComponent();

        // A DataContext that isn't a CatalogueViewModel becomes null, which just detaches the
        // previous one.
        DataContextChanged += (_, _) => Attach(DataContext as CatalogueViewModel);

        // Escape backs out of the detail while it is open.
        AddHandler(KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private void Attach(CatalogueViewModel? vm)
    {
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
        }
        _vm = vm;
        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmChanged;
        }
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When the detail opens, move focus into it once input processing catches up.
        if (e.PropertyName == nameof(CatalogueViewModel.IsDetailOpen))
        {
            if (_vm?.IsDetailOpen == true)
            {
                Dispatcher.UIThread.Post(() => this.FindControl<VodDetailView>("Detail")?.FocusRoot(),
                    DispatcherPriority.Input);
            }
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _vm?.IsDetailOpen == true)
        {
            _vm.CloseDetailCommand.Execute(null);
            // Marking it handled keeps Escape from bubbling further up.
            e.Handled = true;
        }
    }
}
