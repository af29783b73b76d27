using Avalonia.Controls;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

// The page of Live TV, Movies or Series: the Live browser for Live TV, else the poster browser.
public sealed class CatalogueView : UserControl
{
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is not CatalogueViewModel vm) return;
        if (Content is null || Content is LiveBrowserView != vm.IsLive)
            Content = vm.IsLive ? new LiveBrowserView() : new VodBrowserView();
    }
}
