using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Cyvofen.Windows.Views;

public partial class HomeView : UserControl { public HomeView() { AvaloniaXamlLoader.Load(this); } }
