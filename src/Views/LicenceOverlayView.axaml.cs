/*
 * Builds the licence overlay's device and plan lists in code and moves keyboard focus when the
 * view model changes screens. When a LicenceViewModel becomes the data context, each change to
 * Screen queues a background dispatcher job. That job focuses the code box on the code screen or
 * the email box on the welcome screen.
 */
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views
{
    public partial class LicenceOverlayView : UserControl
    {
        public LicenceOverlayView()
        {
            InitializeComponent();
            // The templates are assigned after InitializeComponent, because the named lists only
            // exist once the markup has loaded. Each item template ignores its data argument.
            DeviceList.ItemsPanel = new FuncTemplate<Panel?>(BuildDeviceListPanel);
            DeviceList.ItemTemplate = new FuncDataTemplate<DeviceChoice>((_, _) => BuildDeviceItem());
            PlanList.ItemsPanel = new FuncTemplate<Panel?>(BuildPlanListPanel);
            PlanList.ItemTemplate = new FuncDataTemplate<PlanOption>((_, _) => BuildPlanItem());

            DataContextChanged += (_, _) =>
            {
                if (DataContext is not LicenceViewModel vm) return;

                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(LicenceViewModel.Screen)) return;

                    // Background priority defers focusing until pending layout and render work has
                    // run, so the newly shown text box can take focus.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (vm.IsCode)
                        {
                            this.FindControl<TextBox>("CodeBox")?.Focus();
                            return;
                        }

                        if (vm.IsWelcome)
                        {
                            this.FindControl<TextBox>("EmailBox")?.Focus();
                            return;
                        }
                    }, DispatcherPriority.Background);
                };
            };
        }
    }
}
