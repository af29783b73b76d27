/*
 * Builds one database, one credential store and a playlist service on top of them, then gives all
 * three to the main window's view model. This only happens when the app runs with a classic
 * desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var database = new CyvofenDatabase();
            var credentials = new CredentialStore();
            // The playlist service and the view model get the same database and credential store
            // instances.
            var playlists = new PlaylistService(database, credentials);
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(database, playlists, credentials) };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
