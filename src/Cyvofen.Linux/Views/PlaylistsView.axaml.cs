/*
 * Declares an Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using LibVLCSharp.Shared;
using Cyvofen.Server.Data;
using Cyvofen.Server.Services;

namespace Cyvofen.Linux.Views;

public partial class PlaylistsView : UserControl
{
    public PlaylistsView()
    {
        // Builds the controls from the paired XAML, so named elements are usable only after this
        // call.
        InitializeComponent();
    }
}
