/*
 * Code-behind that loads the view's markup and lays its Entries items out in a vertical stack
 * spaced 14 apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Cyvofen.Windows.Views
{
    public partial class PlaylistsView : UserControl
    {
        /// <summary>
        /// Shared across instances; the template builds a new StackPanel each time it is used.
        /// </summary>
        private static readonly ITemplate<Panel?> EntriesPanelTemplate =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 });

        public PlaylistsView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which loads the markup that Entries comes from.
            Entries.ItemsPanel = EntriesPanelTemplate;
        }
    }
}
