/*
 * Code-behind for an Avalonia user control whose constructor only loads the layout declared in its
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Collections.Concurrent;
using System.Text.Json;
using Cyvofen.Core.Models;
using Cyvofen.Core.Services;
using Avalonia.Markup.Xaml;

namespace Cyvofen.Linux.Views;

public partial class HomeView : UserControl

{
    public HomeView()
    {
        // Loads the markup; named child controls exist only after this call.
        InitializeComponent();
    }
}
