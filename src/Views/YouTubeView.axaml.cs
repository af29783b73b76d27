/*
 * Code-behind that only loads the view's XAML layout on construction.
 */
using Avalonia.Controls;

namespace Cyvofen.Windows.Views;

public partial class YouTubeView : UserControl
{
    public YouTubeView()
    {
        InitializeComponent();
    }
}
