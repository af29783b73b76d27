using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Cyvofen.Windows.Views;

// The Live TV page is built in code by Populate; its rows come from two XAML fragments.
public partial class LiveBrowserView
{
    /// <summary>
    /// The page is built in code, so Populate stands in for the generated XAML loader.
    /// </summary>
    private void InitializeComponent() => Populate(this);

    private static class RowTemplates
    {
        // The channel row of the list.
        public static Control BuildChannelRow() => Fragment("Views/LiveBrowserView.ChannelRow.axaml");

        // The panel of the tile grid's rows.
        public static Panel BuildTileRowsPanel() => new VirtualizingStackPanel();

        // A row of channel tiles.
        public static Control BuildTileRow() => Fragment("Views/LiveBrowserView.TileRow.axaml");

        // The fragment's content without its UserControl, so that $parent[UserControl] finds the page.
        private static Control Fragment(string path)
        {
            var root = (UserControl)AvaloniaXamlLoader.Load(new Uri("avares://Cyvofen/" + path));
            var content = (Control)root.Content!;
            // A control can have only one logical parent, so the content is detached from the
            // loaded UserControl before it is placed in the page.
            root.Content = null;
            return content;
        }
    }
}
