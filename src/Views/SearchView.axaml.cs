using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class SearchView : UserControl
{
    private SearchViewModel? _viewModel;

    public SearchView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view model first, so a replaced DataContext no longer moves
            // focus here and a non-search context leaves no handler behind.
            if (_viewModel != null) _viewModel.FocusRequested -= FocusSearch;
            _viewModel = DataContext as SearchViewModel;
            if (_viewModel != null) _viewModel.FocusRequested += FocusSearch;
        };

        AttachedToVisualTree += (_, _) => FocusSearch(this, EventArgs.Empty);

        SearchBox.KeyDown += OnSearchKeyDown;
    }

    // Enter opens the highlighted (first) result — the omnibox behaviour.
    // Esc clears the query.
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel == null) return;
        if (e.Key == Key.Enter)
        {
            _viewModel.OpenFirstResult();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.HasQuery)
        {
            // Esc is only consumed when there is a query; otherwise it stays unhandled and reaches
            // outer handlers.
            _viewModel.Query = string.Empty;
            e.Handled = true;
        }
    }

    // Putting the cursor straight in the box means the section is a single
    // keystroke away — opening search and typing is the whole interaction.
    private void FocusSearch(object? sender, EventArgs e)
    {
        // Deferred at Input priority, which runs after layout and render work, so focus lands on
        // an attached, laid-out box.
        Dispatcher.UIThread.Post(() =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }, DispatcherPriority.Input);
    }
}
