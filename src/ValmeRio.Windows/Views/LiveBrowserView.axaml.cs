using Avalonia.Controls;

namespace Cyvofen.Windows.Views;

public partial class LiveBrowserView : UserControl
{
}
