/*
 * Sets up the settings control. The constructor gives each named list its row template or panel
 * once the markup is loaded, and every size change passes the new height to FitLists, which
 * resizes the content panel and two lists.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // This must run first, because it creates the named lists that the following lines
        // configure.
        InitializeComponent();
        OrderList.ItemTemplate = new FuncDataTemplate<CategoryRecord>((_, _) => BuildOrderRow());
        VisibilityList.ItemTemplate = new FuncDataTemplate<HiddenCategoryOption>((_, _) => BuildVisibilityRow());
        LanguageList.ItemTemplate = new FuncDataTemplate<LanguageRow>((_, _) => BuildCategoryLanguageRow());
        ShortcutList.ItemsPanel = new FuncTemplate<Panel?>(() => BuildItemsPanel());
        ShortcutList.ItemTemplate = SectionTemplate;
        CreditList.ItemTemplate = LicenseRowTemplate;
        SizeChanged += (_, e) => FitLists(e.NewSize.Height);
    }

    private void FitLists(double height)
    {
        // Width is the current bounds minus 312, kept between 360 and 760; for example, a width of
        // 1000 gives 688.
        if (this.FindControl<StackPanel>("ContentPanel") is { } panel)
            panel.Width = Math.Clamp(Bounds.Width - 248 - 64, 360, 760);
        if (this.FindControl<ListBox>("OrderList") is { } order)
            order.Height = Math.Max(300, height - 290);
        if (this.FindControl<ListBox>("VisibilityList") is { } visibility)
            visibility.Height = Math.Max(300, height - 340);
    }
}
