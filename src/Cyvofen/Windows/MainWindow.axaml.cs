/*
 * Code-behind for an Avalonia window laid out in paired XAML.
 */
using Avalonia.Controls;

namespace Cyvofen.Windows
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Builds the window's controls from that XAML.
            InitializeComponent();
        }
    }
}
