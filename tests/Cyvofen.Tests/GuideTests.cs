/*
 * Tests the programme guide through the GuideViewModel the shell opens on the "guide" key. The
 * playlist is either imported with StandIns.ImportAsync or written by hand into a new database.
 * OpenAsync lets a test change the database between import and opening, which is how tests delete
 * programme windows to control whether the provider's guide is imported again. Loads are
 * asynchronous, so each step polls until IsLoading is false and rows exist. The later tests place
 * programmes at known times to check block geometry, page through channels up to the limit, and
 * drag the timeline control.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cyvofen.Windows;
using Cyvofen.Windows.Data;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;
using Cyvofen.Windows.ViewModels;
using Cyvofen.Windows.Views;
using Xunit;

namespace Cyvofen.Tests;

public sealed class GuideTests
{
    /// <summary>
    /// Together these bounds cover every stored programme, from the Unix epoch to a year ahead, so
    /// deleting between them empties the guide. Far is fixed once, when the class loads.
    /// </summary>
    private static readonly DateTimeOffset Epoch = DateTimeOffset.UnixEpoch, Far = DateTimeOffset.UtcNow.AddYears(1);

    // The guide page as the shell opens it, on a playlist imported from the provider stand-in.
    private static async Task<(Imported Imported, MainWindowViewModel Shell, GuideViewModel Guide)> OpenAsync(string user = "demo", Action<Imported>? prepare = null)
    {
        var imported = await StandIns.ImportAsync(user);
        // The hook runs after import and before the shell exists, so its changes are in place when
        // the guide first loads.
        prepare?.Invoke(imported);
        var shell = new MainWindowViewModel(imported.Database, imported.Playlists, imported.Credentials);
        shell.Navigate("guide");
        await StandIns.Until(() => shell.Guide.Rows.Count > 0 && !shell.Guide.IsLoading);
        return (imported, shell, shell.Guide);
    }

    private static async Task DayAsync(GuideViewModel guide, int day)
    {
        // Setting DayOffset starts a reload; the helper waits until that reload has finished with
        // rows present.
        guide.DayOffset = day;
        await StandIns.Until(() => !guide.IsLoading && guide.Rows.Count > 0);
    }

    /// <summary>
    /// True only when rows exist and each one has at least one block.
    /// </summary>
    private static bool AllRowsHaveBlocks(GuideViewModel guide) => guide.Rows.Count > 0 && guide.Rows.All(r => r.Blocks.Count > 0);

    [AvaloniaFact]
    public async Task OpensWithChannelsLogosAndProgrammesAlongTheTimeline()
    {
        var (_, _, guide) = await OpenAsync();

        // All eight channels of the demo playlist get a tile with a .png logo.
        Assert.Equal(8, guide.Tiles.Count);
        Assert.All(guide.Tiles, t => Assert.EndsWith(".png", t.ArtworkUrl));
        Assert.True(AllRowsHaveBlocks(guide));
        // 48 time labels span the one-day timeline, and today counts as the current day.
        Assert.Equal(48, guide.TimeLabels.Count);
        Assert.True(guide.IsCurrentDay);
        // The now marker sits at the minutes since TimelineStart times PixelsPerMinute. A 10-pixel
        // margin either way allows for time passing during the test.
        var now = (DateTimeOffset.UtcNow - guide.TimelineStart).TotalMinutes * GuideViewModel.PixelsPerMinute;
        Assert.InRange(guide.CurrentTimeLeft, now - 10, now + 10);
        // At least one block must be airing at this moment.
        Assert.Contains(guide.Rows.SelectMany(r => r.Blocks), b => b.Programme.Start <= DateTimeOffset.UtcNow && b.Programme.End > DateTimeOffset.UtcNow);
    }

    [AvaloniaFact]
    public async Task FirstOpenOfAnEmptyGuideImportsTheProvidersGuide()
    {
        // Deleting every programme before the shell opens leaves the guide empty, and opening must
        // then import the provider's guide. The stored count is polled for up to a minute.
        var (imported, _, guide) = await OpenAsync(prepare: i => i.Database.DeleteProgrammeWindow(i.Id, Epoch, Far));

        await StandIns.Until(() => imported.Database.GuideProgrammeCount(imported.Id) > 0, TimeSpan.FromMinutes(1));
        await DayAsync(guide, 3); // the short EPG covers today only; other days come from the imported guide
        await StandIns.Until(() => AllRowsHaveBlocks(guide));
    }

    [AvaloniaFact]
    public async Task ChannelsWithoutProgrammesGetTheShortEpgAndKeepMatching()
    {
        // Programmes remain beyond the next two days, so the guide is not empty and no import is due.
        var (imported, _, guide) = await OpenAsync(prepare: i => i.Database.DeleteProgrammeWindow(i.Id, Epoch, DateTimeOffset.UtcNow.AddDays(2)));

        await StandIns.Until(() => AllRowsHaveBlocks(guide));
        var reloaded = imported.Database.GetGuide(imported.Id, CatalogueKind.Live, null, DateTimeOffset.Now, 24, 0, "", guide.TimelineStart, guide.TimelineStart.AddDays(1));
        Assert.All(reloaded, c => Assert.NotEmpty(c.Programmes));
        // Channels keep their EPG id, so guide data still matches them: Demo News keeps
        // "demonews.uk".
        Assert.Equal("demonews.uk", reloaded.Single(c => c.Name == "Demo News").EpgChannelId);
    }

    [AvaloniaFact]
    public async Task DayStripPreviousNextAndNow()
    {
        var (_, _, guide) = await OpenAsync();
        var jumps = 0;
        // Counts JumpToNowRequested events to tell the Now command's two behaviours apart.
        guide.JumpToNowRequested += (_, _) => jumps++;

        // Selecting a day chip sets DayOffset; chip 2 is two days ahead.
        guide.DayChips[2].IsSelected = true;
        await DayAsync(guide, 2);
        Assert.Equal(2, guide.DayOffset);
        Assert.True(guide.DayChips[2].IsSelected && !guide.DayChips[0].IsSelected);
        Assert.False(guide.IsCurrentDay);
        // TimelineStart is local midnight two days ahead, with the UTC offset that applies on that
        // date, so a daylight-saving change is respected.
        var midnight = DateTime.Now.Date.AddDays(2);
        Assert.Equal(new DateTimeOffset(midnight, TimeZoneInfo.Local.GetUtcOffset(midnight)), guide.TimelineStart);
        Assert.True(AllRowsHaveBlocks(guide));
        // Every block overlaps the chosen day: it ends after midnight and starts before the next
        // midnight.
        Assert.All(guide.Rows.SelectMany(r => r.Blocks), b => Assert.True(b.Programme.End > guide.TimelineStart && b.Programme.Start < guide.TimelineStart.AddDays(1)));

        // Next and previous step by one: 2 → 3, then 3 → 2 → 1. At day 6, Next leaves the offset
        // at 6.
        guide.NextDayCommand.Execute(null);
        Assert.Equal(3, guide.DayOffset);
        guide.PreviousDayCommand.Execute(null);
        guide.PreviousDayCommand.Execute(null);
        Assert.Equal(1, guide.DayOffset);
        guide.DayOffset = 6;
        guide.NextDayCommand.Execute(null);
        Assert.Equal(6, guide.DayOffset);

        // From another day, Now returns to day 0 without a jump event. On day 0, Previous stays at
        // 0, and Now then raises the jump exactly once.
        guide.NowCommand.Execute(null);
        Assert.Equal(0, guide.DayOffset);
        Assert.Equal(0, jumps);
        await DayAsync(guide, 0);
        guide.PreviousDayCommand.Execute(null);
        Assert.Equal(0, guide.DayOffset);
        guide.NowCommand.Execute(null);
        Assert.Equal(1, jumps);
    }

    [AvaloniaFact]
    public async Task FiltersByCategoryAndSearchesChannelsByName()
    {
        var (_, _, guide) = await OpenAsync();
        // The guide opens on the All channels category.
        Assert.Equal("All channels", guide.SelectedCategory!.Name);

        guide.SelectedCategory = guide.Categories.Single(c => c.Name == "EN | News");
        await StandIns.Until(() => !guide.IsLoading && guide.Rows.Count == 3);
        Assert.Equal(["Demo News", "Demo Weather", "Demo World 24"], guide.Rows.Select(r => r.Channel.Name).Order());

        guide.SelectedCategory = guide.Categories[0];
        // The search is trimmed and case-insensitive: "  SPORT " finds the two sports channels,
        // each with programmes.
        guide.Query = "  SPORT ";
        await StandIns.Until(() => !guide.IsLoading && guide.Rows.Count == 2);
        Assert.Equal(["Canal Sport Démo", "Sport Plus Démo"], guide.Rows.Select(r => r.Channel.Name).Order());
        Assert.True(AllRowsHaveBlocks(guide));
    }

    [AvaloniaFact]
    public async Task FiltersCombineAndAnEmptyResultSaysSo()
    {
        var (_, _, guide) = await OpenAsync();

        // Category and search combine: no news channel matches "sport", so the empty state appears
        // with its filter message.
        guide.SelectedCategory = guide.Categories.Single(c => c.Name == "EN | News");
        guide.Query = "sport";
        await StandIns.Until(() => guide.HasNoChannels);
        Assert.Equal("No channels match your filters", guide.EmptyTitle);

        // Clearing the query brings back the three news channels and ends the empty state.
        guide.Query = "";
        await StandIns.Until(() => !guide.IsLoading && guide.Rows.Count == 3);
        Assert.False(guide.HasNoChannels);
    }

    [AvaloniaFact]
    public async Task TheCategoryBoxReadsAllChannelsAfterAPlaylistSwitch()
    {
        var (imported, shell, guide) = await OpenAsync();
        // A second playlist on the same provider is added and imported; the wait allows up to two
        // minutes for it to reach "ready".
        var second = await imported.Playlists.AddPlaylistAsync("Second", imported.Url, "demo", "demo");
        await StandIns.Until(() => imported.Database.GetPlaylist(second)!.SyncState == "ready", TimeSpan.FromMinutes(2));
        var window = new Window { Content = new GuideView { DataContext = guide } };
        window.Show();
        // The category ComboBox is found by its ItemsSource being the guide's Categories
        // collection.
        var box = window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == guide.Categories);
        Assert.Equal("All channels", ((CategoryRecord)box.SelectedItem!).Name);

        // Switching playlists through the shell reloads the guide for the second playlist.
        shell.SwitchPlaylistCommand.Execute(shell.PlaylistOptions.Single(o => o.Name == "Second"));
        await StandIns.Until(() => !guide.IsLoading && guide.Rows.Count > 0);
        // Running queued UI jobs lets the ComboBox's selection binding catch up with the reloaded
        // categories before it is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("All channels", (box.SelectedItem as CategoryRecord)?.Name);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ABlockInTheViewOpensItsProgrammeAndWatchGoesThroughTheLockedShell()
    {
        var (_, shell, guide) = await OpenAsync();
        // The headless platform draws no text in the app's embedded font, so the page gets the platform's own.
        var window = new Window { Content = new GuideView { DataContext = guide }, Width = 1400, Height = 900, FontFamily = FontFamily.Default };
        // The theme font resource is replaced too, since theme-styled controls read it rather than
        // the window's FontFamily.
        window.Resources["ContentControlThemeFontFamily"] = FontFamily.Default;
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var blocks = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("block")).ToList();
        Assert.NotEmpty(blocks);
        // Logo views are recognised by a URL containing /images/logo-. There is one per channel,
        // and the test waits until each shows a loaded image.
        var logos = window.GetVisualDescendants().OfType<ArtworkView>().Where(a => a.Url?.Contains("/images/logo-") == true).ToList();
        Assert.Equal(8, logos.Count);
        await StandIns.Until(() => logos.All(a => a.GetVisualDescendants().OfType<Image>().Single().Source is not null));
        var block = (GuideBlock)blocks[0].DataContext!;
        // Raising Click on the first block opens that programme in the detail panel.
        blocks[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(guide.HasProgramme);
        Assert.Equal(block.Programme.Title, guide.ProgrammeTitle);
        Assert.Equal(guide.Rows.Single(r => r.Blocks.Contains(block)).Channel.Name, guide.ProgrammeChannel);
        Assert.StartsWith($"{block.Programme.Title} on {guide.ProgrammeChannel}", guide.ProgrammeDescription);
        // The time reads the day and start time, an en dash, then the short end time.
        Assert.Equal(TimeFormat.DayAndTime(block.Programme.Start) + " – " + TimeFormat.Short(block.Programme.End), guide.ProgrammeTime);

        // Playback sits behind the licence gate, which stays in force: Watch reaches the shell and opens nothing.
        guide.WatchProgrammeCommand.Execute(null);
        Assert.True(shell.Licence.IsLocked);
        Assert.False(shell.IsPlayerVisible);

        // Closing clears the programme panel.
        guide.CloseProgrammeCommand.Execute(null);
        Assert.False(guide.HasProgramme);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RefreshFetchesTheProvidersGuideAgain()
    {
        var (imported, _, guide) = await OpenAsync();
        await DayAsync(guide, 3);
        // With every programme deleted, RefreshAsync reloads from the database and finds nothing.
        // RefreshCommand then imports the provider's guide again, and the blocks come back within
        // a minute.
        imported.Database.DeleteProgrammeWindow(imported.Id, Epoch, Far);
        await guide.RefreshAsync();
        Assert.DoesNotContain(guide.Rows, r => r.Blocks.Count > 0);

        guide.RefreshCommand.Execute(null);
        await StandIns.Until(() => AllRowsHaveBlocks(guide), TimeSpan.FromMinutes(1));
    }

    [AvaloniaFact]
    public async Task OpeningWithACurrentGuideDoesNotImportAgain()
    {
        var count = 0;
        var (imported, _, guide) = await OpenAsync(prepare: i =>
        {
            // Only programmes from three days ahead onward are deleted, so the guide is not empty;
            // the count left is recorded inside the hook.
            i.Database.DeleteProgrammeWindow(i.Id, DateTimeOffset.UtcNow.AddDays(3), Far);
            count = i.Database.GuideProgrammeCount(i.Id);
        });
        await DayAsync(guide, 4);
        // Day 4 has no programmes. The pause gives any import time to begin, and the unchanged
        // count shows none ran.
        await Task.Delay(1500);
        Assert.DoesNotContain(guide.Rows, r => r.Blocks.Count > 0);
        Assert.Equal(count, imported.Database.GuideProgrammeCount(imported.Id));
    }

    [AvaloniaFact]
    public async Task AFailedGuideImportLeavesThePreviousGuide()
    {
        var now = DateTimeOffset.UtcNow;
        // The "noguide" user's guide refresh fails. Before opening, one programme airing now is
        // inserted for demonews.uk, and it is all the guide holds.
        var (_, _, guide) = await OpenAsync("noguide", i => i.Database.InsertProgrammes(i.Id,
            [new Programme("demonews.uk", "Kept", null, now.AddMinutes(-10), now.AddMinutes(50))]));

        await StandIns.Until(() => guide.StatusText.StartsWith("Provider guide refresh failed"), TimeSpan.FromMinutes(1));
        // After the failure status appears, the rows still show only the kept programme, on Demo
        // News.
        Assert.Equal(["Kept"], guide.Rows.SelectMany(r => r.Blocks).Select(b => b.Programme.Title));
        Assert.Equal("Demo News", guide.Rows[0].Channel.Name);
    }

    // A playlist written straight into a database, with programmes placed by hand.
    private static Task<GuideViewModel> HandMadeAsync(int channels, params Programme[] programmes) =>
        HandMadeAsync(new CyvofenDatabase(TestData.NewDatabasePath()), channels, programmes);

    /// <summary>
    /// Writes one live category holding the given number of channels, named from "Channel 001" with
    /// EPG ids ch1, ch2 and so on, plus the given programmes. It marks the playlist ready and
    /// selected, then opens the guide through a shell built on that database.
    /// </summary>
    private static async Task<GuideViewModel> HandMadeAsync(CyvofenDatabase database, int channels, params Programme[] programmes)
    {
        var id = database.AddPlaylist("Hand", "http://127.0.0.1:9", Guid.NewGuid().ToString("N"));
        database.InsertCategories(id, [new CategoryRecord(CatalogueKind.Live, "1", "EN | News", channels, 0)]);
        database.InsertContent(id, Enumerable.Range(1, channels).Select(n => new ContentItem
        {
            ProviderId = n.ToString(), Kind = CatalogueKind.Live, Title = $"Channel {n:000}", CategoryId = "1", EpgChannelId = $"ch{n}"
        }).ToList());
        database.InsertProgrammes(id, programmes);
        database.MarkCompleteGuideImported(id);
        database.UpdateSync(id, "ready", 100);
        database.SelectPlaylist(id);
        var shell = StandIns.Shell(database);
        shell.Navigate("guide");
        await StandIns.Until(() => shell.Guide.Rows.Count > 0 && !shell.Guide.IsLoading);
        return shell.Guide;
    }

    [AvaloniaFact]
    public async Task BlocksArePlacedFromStartAndEndAndClippedToTheChosenDay()
    {
        // Programmes are placed around day 2's local midnight t0 and the next midnight t1: one
        // crossing t0, one inside the day, one crossing t1 and one on the day after.
        var day = DateTime.Now.Date.AddDays(2);
        var t0 = new DateTimeOffset(day, TimeZoneInfo.Local.GetUtcOffset(day));
        var t1 = t0.AddDays(1);
        var guide = await HandMadeAsync(1,
            new Programme("ch1", "Across midnight", null, t0.AddMinutes(-30), t0.AddMinutes(30)),
            new Programme("ch1", "Inside", null, t0.AddHours(2), t0.AddHours(3.5)),
            new Programme("ch1", "Into tomorrow", null, t1.AddMinutes(-30), t1.AddMinutes(30)),
            new Programme("ch1", "Next day", null, t1.AddHours(5), t1.AddHours(6)));
        await DayAsync(guide, 2);

        var blocks = guide.Rows.Single().Blocks;
        // The next-day programme is dropped, and the other three are kept in start order.
        Assert.Equal(["Across midnight", "Inside", "Into tomorrow"], blocks.Select(b => b.Programme.Title));
        // At 4.5 pixels per minute, the block crossing midnight is clipped to 0, 2 h gives 120 ×
        // 4.5 = 540, and 23.5 h gives 1410 × 4.5 = 6345.
        Assert.Equal([0, 120 * 4.5, 1410 * 4.5], blocks.Select(b => b.Left));
        // Widths count only the part inside the day, less a 3-pixel gap: 30 min gives 132 and 90
        // min gives 402.
        Assert.Equal([30 * 4.5 - 3, 90 * 4.5 - 3, 30 * 4.5 - 3], blocks.Select(b => b.Width));
        // The last block plus its gap reaches the end of the timeline: 6345 + 132 + 3 = 6480,
        // which is 1440 minutes × 4.5.
        Assert.Equal(guide.TimelineWidth, blocks[^1].Left + blocks[^1].Width + 3);
    }

    [AvaloniaFact]
    public async Task ChannelPagesStopAtTheLastChannelAndAtTheLimit()
    {
        // Creating 30 channels beyond the limit means paging has to stop at MaxChannels rather
        // than at the last channel.
        var guide = await HandMadeAsync(GuideViewModel.MaxChannels + 30);
        Assert.Equal(GuideViewModel.PageSize, guide.Rows.Count);

        // Each NextChannelsCommand adds one page of rows, polled until the total grows by
        // PageSize, up to MaxChannels.
        for (var count = 2 * GuideViewModel.PageSize; count <= GuideViewModel.MaxChannels; count += GuideViewModel.PageSize)
        {
            guide.NextChannelsCommand.Execute(null);
            await StandIns.Until(() => guide.Rows.Count == count);
        }
        // One more load at the limit adds nothing, and the last row is Channel 240.
        await guide.LoadMoreAsync();
        Assert.Equal(GuideViewModel.MaxChannels, guide.Rows.Count);
        Assert.Equal("Channel 240", guide.Rows[^1].Channel.Name);

        // Previous goes back to a single page starting at Channel 001.
        guide.PreviousChannelsCommand.Execute(null);
        await StandIns.Until(() => guide.Rows.Count == GuideViewModel.PageSize);
        Assert.Equal("Channel 001", guide.Rows[0].Channel.Name);

        // With only 30 channels, further loads stop at the last channel.
        var few = await HandMadeAsync(30);
        await few.LoadMoreAsync();
        await few.LoadMoreAsync();
        Assert.Equal(30, few.Rows.Count);
    }

    [AvaloniaFact]
    public async Task APageOfChannelsThatFailsToLoadSaysSo()
    {
        var database = new CyvofenDatabase(TestData.NewDatabasePath());
        // One channel more than a page, so a second page exists to load.
        var guide = await HandMadeAsync(database, GuideViewModel.PageSize + 1);
        var raised = new List<string?>();
        guide.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Deleting the database file makes the next page load fail. The failure must show in
        // StatusText and be announced through PropertyChanged.
        File.Delete(database.DatabasePath);

        await guide.LoadMoreAsync();
        Assert.StartsWith("Guide unavailable: ", guide.StatusText);
        Assert.Contains(nameof(GuideViewModel.StatusText), raised);
    }

    [AvaloniaFact]
    public void TheTimelinePansOnlyWhileItHoldsThePointer()
    {
        // Content 3000 pixels wide in an 800-pixel window gives the timeline room to scroll
        // horizontally.
        var timeline = new TimelineScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = new Border { Width = 3000, Height = 100, Background = Brushes.Transparent } };
        var window = new Window { Width = 800, Height = 100, Content = timeline };
        IPointer? pointer = null;
        // A tunnelling handler keeps the pointer used by the press, so the test can take its
        // capture away later.
        timeline.AddHandler(InputElement.PointerPressedEvent, (_, e) => pointer = e.Pointer, RoutingStrategies.Tunnel);
        window.Show();

        window.MouseDown(new Avalonia.Point(400, 50), MouseButton.Left);
        // Dragging from x 400 to x 300 pans the content by the 100 pixels moved.
        window.MouseMove(new Avalonia.Point(300, 50));
        Assert.Equal(100, timeline.Offset.X);
        pointer!.Capture(null); // the pointer is taken away mid-drag and no release comes
        // Once capture is gone, further movement must not pan.
        window.MouseMove(new Avalonia.Point(100, 50));
        Assert.Equal(100, timeline.Offset.X);
        window.Close();
    }
}
