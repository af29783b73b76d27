/*
 * Builds the card that shows one playlist item, entirely in code with no markup. The public
 * template creates a new card for each item, and each Build method returns one region that places
 * itself in a shared grid. Most of what the card shows comes from bindings by property name
 * against the item's DataContext, so the view model must expose every name used here: text,
 * visibility flags, the "active" class and commands. Icons and brushes are looked up in the
 * application resources once, when the card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Cyvofen.Windows.ViewModels;

namespace Cyvofen.Windows.Views;

public partial class PlaylistsView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, so the card is never given the item directly. Its
    /// bindings have no explicit source and resolve against the DataContext that Avalonia assigns
    /// to the templated content.
    /// </summary>
    public static readonly IDataTemplate PlaylistTemplate =
        new FuncDataTemplate<object>((_, _) => BuildPlaylistCard());

    private static Control BuildPlaylistCard()
    {
        // Column 0 holds the avatar and column 2 the actions, both sized to content. Column 1
        // takes the remaining width. Row 1 holds the footer beneath them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // The order of adding does not decide placement. Each builder sets its own Grid column or
        // row. The avatar sets neither, so it falls in column 0, row 0 by default.
        grid.Children.Add(BuildAvatar());
        grid.Children.Add(BuildDetails());
        grid.Children.Add(BuildActions());
        grid.Children.Add(BuildFooter());

        return new Border
        {
            Classes = { "surface" },
            Padding = new Thickness(20),
            Child = grid
        };
    }

    private static Control BuildAvatar()
    {
        var initial = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initial.Bind(TextBlock.TextProperty, new Binding("Initial"));

        var avatar = new Border
        {
            Classes = { "avatar" },
            VerticalAlignment = VerticalAlignment.Top,
            Child = initial
        };
        // While IsActive is true, the "active" style class is added to the avatar. When it turns
        // false, the class is removed.
        avatar.BindClass("active", new Binding("IsActive"), null);
        return avatar;
    }

    private static Control BuildDetails()
    {
        var name = new TextBlock
        {
            Classes = { "h3" },
            FontSize = 17,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var hostIcon = Icon("IconLink", 13);
        // The 'as' cast gives null if the key is missing or is not a brush. The icon then has no
        // explicit foreground.
        hostIcon.Foreground = Resource("TextTertiaryBrush") as IBrush;

        var host = new TextBlock
        {
            Classes = { "caption" },
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        host.Bind(TextBlock.TextProperty, new Binding("Host"));

        var updated = new TextBlock
        {
            Classes = { "caption" },
            VerticalAlignment = VerticalAlignment.Center
        };
        updated.Bind(TextBlock.TextProperty, new Binding("UpdatedText"));

        var counts = new TextBlock
        {
            Classes = { "muted" },
            FontSize = 13,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        counts.Bind(TextBlock.TextProperty, new Binding("Counts"));
        // The counts line is hidden entirely when HasCounts is false, so the details stack closes
        // up instead of leaving an empty line.
        counts.Bind(Visual.IsVisibleProperty, new Binding("HasCounts"));

        // All five status pills bind the same StatusText and differ only in the flag that shows
        // them and their extra style class. The queued pill gets no extra class. The "updated"
        // caption follows the pills on the same row.
        var details = new StackPanel
        {
            Margin = new Thickness(16, 0, 16, 0),
            Spacing = 6,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { name }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { hostIcon, host }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        StatusPill("IsReady", "ready"),
                        StatusPill("IsSyncing", "syncing"),
                        StatusPill("IsQueued"),
                        StatusPill("IsInterrupted", "warning"),
                        StatusPill("IsError", "error"),
                        updated
                    }
                },
                counts
            }
        };
        Grid.SetColumn(details, 1);
        return details;
    }

    private static Control BuildActions()
    {
        var checkIcon = Icon("IconCheck", 13);
        checkIcon.Foreground = Resource("AccentBrush") as IBrush;

        var badge = new Border
        {
            Classes = { "badge", "badge-accent" },
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { checkIcon, new TextBlock { Text = "Active" } }
            }
        };
        // The badge follows IsActive, while the Use button follows the separate IsNotActive
        // property. Which one is visible depends on how the view model sets those two flags.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

        var use = new Button
        {
            Content = "Use",
            Classes = { "subtle" }
        };
        use.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        use.Bind(Visual.IsVisibleProperty, new Binding("IsNotActive"));

        var refresh = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { Icon("IconRefresh", 16), new TextBlock { Text = "Refresh" } }
            }
        };
        refresh.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        // The "!" prefix negates the bound value, so Refresh is disabled while IsBusy is true.
        refresh.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));

        var cancel = MenuEntry("Cancel refresh", "CancelCommand", "IconClose");
        // The menu's cancel entry follows the same IsBusy flag, so it appears exactly while
        // Refresh is disabled.
        cancel.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));

        var remove = MenuEntry("Remove", "RemoveCommand", "IconDelete");
        remove.Classes.Add("danger");

        var more = new Button
        {
            Classes = { "icon" },
            Width = 38,
            Height = 38,
            Flyout = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                Items =
                {
                    MenuEntry("Refresh guide", "GuideCommand", "IconRefresh"),
                    MenuEntry("Test connection", "TestCommand", "IconLink"),
                    MenuEntry("Edit", "EditCommand", "IconEdit"),
                    cancel,
                    new Separator(),
                    remove
                }
            },
            Content = Icon("IconMore", 18)
        };
        // The button shows only an icon, so the tooltip is its only text label.
        ToolTip.SetTip(more, "More");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { badge, use, refresh, more }
        };
        Grid.SetColumn(actions, 2);
        return actions;
    }

    private static Control BuildFooter()
    {
        // With Maximum fixed at 100, Progress is read as a percentage: a value of 45 fills 45% of
        // the bar. Values outside 0–100 are clamped by the ProgressBar.
        var progress = new ProgressBar
        {
            Maximum = 100,
            Height = 4,
            Margin = new Thickness(0, 16, 0, 0)
        };
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        // The bar is visible only while IsSyncing is true, the same flag that shows the "syncing"
        // pill.
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsSyncing"));

        var warningIcon = Icon("IconWarning", 16);
        warningIcon.Foreground = Resource("DangerBrush") as IBrush;
        warningIcon.VerticalAlignment = VerticalAlignment.Top;
        warningIcon.Margin = new Thickness(0, 1, 0, 0);

        var errorText = new TextBlock
        {
            Classes = { "fielderror" },
            MaxWidth = 760
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorText"));

        var error = new Border
        {
            Background = Resource("DangerSoftBrush") as IBrush,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 16, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { warningIcon, errorText }
            }
        };
        // The whole red panel, icon included, is hidden unless HasError is true, whatever
        // ErrorText holds.
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        var footer = new StackPanel
        {
            Children = { progress, error }
        };
        // Row 1 spanning all three columns lets the progress bar and error panel run the full card
        // width under the avatar, details and actions.
        Grid.SetRow(footer, 1);
        Grid.SetColumnSpan(footer, 3);
        return footer;
    }

    /// <summary>
    /// visibleWhen is a binding path on the item, such as "IsReady". kind is an optional extra
    /// style class added next to "status". When kind is null, only "status" applies.
    /// </summary>
    private static Border StatusPill(string visibleWhen, string? kind = null)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var pill = new Border
        {
            Classes = { "status" },
            Child = text
        };
        if (kind != null)
            pill.Classes.Add(kind);
        pill.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return pill;
    }

    /// <summary>
    /// command is the name of a command property on the item, not a command object. It is bound, so
    /// the entry uses whatever that property holds. The icon comes from Icon with its default size.
    /// </summary>
    private static MenuItem MenuEntry(string header, string command, string icon)
    {
        var item = new MenuItem
        {
            Header = header,
            Icon = Icon(icon)
        };
        item.Bind(MenuItem.CommandProperty, new Binding(command));
        return item;
    }

    /// <summary>
    /// The default size of NaN leaves Width and Height unset, so the icon sizes through layout and
    /// styles. Data is null if the resource is missing or is not a Geometry.
    /// </summary>
    private static PathIcon Icon(string key, double size = double.NaN)
    {
        return new PathIcon
        {
            Data = Resource(key) as Geometry,
            Width = size,
            Height = size
        };
    }

    /// <summary>
    /// Returns null when there is no current Application or the key is not found. Callers cast the
    /// result with 'as', so either case becomes a null brush or geometry rather than an exception.
    /// </summary>
    private static object? Resource(string key)
    {
        return Application.Current?.FindResource(key);
    }
}
