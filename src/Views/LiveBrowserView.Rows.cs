using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Cyvofen.Windows.Views;

// The Live TV page is built in code by Populate; its rows come from two XAML fragments.
public partial class LiveBrowserView
{
    private void InitializeComponent() => Populate(null!, this);

    private static class XamlClosure_8
    {
        // The channel row of the list.
        public static object Build_1(IServiceProvider? _) => Fragment("Views/LiveBrowserView.ChannelRow.axaml");

        // The panel of the tile grid's rows.
        public static object Build_2(IServiceProvider? _) => new VirtualizingStackPanel();

        // A row of channel tiles.
        public static object Build_3(IServiceProvider? _) => Fragment("Views/LiveBrowserView.TileRow.axaml");

        // The fragment's content without its UserControl, so that $parent[UserControl] finds the page.
        private static Control Fragment(string path)
        {
            var root = (UserControl)AvaloniaXamlLoader.Load(new Uri("avares://Cyvofen/" + path));
            var content = (Control)root.Content!;
            root.Content = null;
            return content;
        }
    }
}
