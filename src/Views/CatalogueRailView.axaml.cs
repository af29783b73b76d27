/*
 * Code-behind that only loads the rail view's markup.
 */
using Avalonia.Controls;

namespace Cyvofen.Windows.Views;

public partial class CatalogueRailView : UserControl
{
    public CatalogueRailView()
    {
        InitializeComponent();
    }
}
