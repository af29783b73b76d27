using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

/// <summary>
/// The gate's presentation. The licence check logic all lives in
/// LicenceViewModel; this is shared chrome — sign-in card, trial welcome,
/// device limit — that the main window overlays until access resolves.
/// </summary>
public partial class LicenceOverlayView : UserControl
{
    public LicenceOverlayView() => InitializeComponent();

    /// <summary>
    /// Control returns to Avalonia at the first await, so attachment finishes before either box
    /// takes focus.
    /// </summary>
    protected override async void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // EmailBox wins when both boxes exist; CodeBox is focused only when no EmailBox is found.
        if (this.FindControl<TextBox>("EmailBox") is { } email)
        {
            email.KeyDown += (_, k) =>
            {
                // Enter is ignored unless the DataContext is a LicenceViewModel.
                if (k.Key == Key.Enter && DataContext is LicenceViewModel vm)
                {
                    vm.SendCodeCommand.Execute(null);
                }
            };
            // Focus once the trial prompt is the thing on screen, not the
            // moment the window opens.
            await Task.Delay(350);
            Dispatcher.UIThread.Post(() => email.Focus());
        }
        else if (this.FindControl<TextBox>("CodeBox") is { } code)
        {
            // Uses the same delay as the email prompt.
            await Task.Delay(350);
            Dispatcher.UIThread.Post(() => code.Focus());
        }
    }
}
