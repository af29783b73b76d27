using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class PlaylistsView : UserControl
{
}
