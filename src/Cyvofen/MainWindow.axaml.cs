/*
 * Turns the main window's page slide animation off or back on whenever the shared ReduceMotion
 * setting changes.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Threading;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Reapply the page transition when ReduceMotion is toggled.
        var pageTransition = (IPageTransition)this.FindResource("PageSlide")!;
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.ReduceMotion))
            {
                // Posting runs the update on the UI thread, whichever thread raised the setting
                // change.
                Dispatcher.UIThread.Post(() =>
                {
                    // Null removes the animation; the transition captured at construction comes
                    // back when ReduceMotion is cleared.
                    PageHost.PageTransition = AppSettings.Current.ReduceMotion ? null : pageTransition;
                });
            }
        };
    }
}
