/*
 * Code-behind for a user control that loads its markup and can move focus to its element named
 * Root.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Cyvofen.Windows.Views;

public partial class VodDetailView : UserControl
{
    public VodDetailView()
    {
        // Builds the markup's controls; if no Root is found, FocusRoot does nothing.
        InitializeComponent();
    }

    // Focus the root Grid.
    public void FocusRoot()
        => this.FindControl<Control>("Root")?.Focus();
}
