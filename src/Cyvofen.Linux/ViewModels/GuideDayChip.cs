/*
 * Chips for the guide's day picker, each reading its selected state from the owning
 * GuideViewModel's DayOffset instead of storing it, plus channel tiles that pair a GuideChannel
 * with a display number.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Cyvofen.Linux.Models;
using Cyvofen.Linux.Services;
using Cyvofen.Linux.Xtream;

namespace Cyvofen.Linux.ViewModels;

public sealed class GuideDayChip : ObservableObject
{
    private readonly GuideViewModel _owner;

    public GuideDayChip(GuideViewModel owner, int offset)
    {
        _owner = owner;
        Offset = offset;
        var day = DateTime.Now.Date.AddDays(offset);
        // Offsets 0 and 1 get fixed words; every other offset shows the abbreviated weekday name
        // and day number in the current culture.
        Label = offset switch
        {
            0 => "Today",
            1 => "Tomorrow",
            _ => day.ToString("ddd d")
        };
    }

    public int Offset { get; }
    public string Label { get; }

    public bool IsSelected
    {
        get => _owner.DayOffset == Offset;
        set
        {
            if (value)
            {
                _owner.DayOffset = Offset;
                return;
            }

            // A false value is never stored; posting Notify lets the view re-read the getter after
            // the current binding update, so clicking a selected chip leaves it selected.
            Dispatcher.UIThread.Post(Notify);
        }
    }

    public void Notify() => Raise(nameof(IsSelected));
}

public sealed class GuideChannelTile
{
    public GuideChannelTile(GuideChannel channel, int number)
    {
        Channel = channel;
        Number = number;
    }

    public GuideChannel Channel { get; }
    public int Number { get; }
    /// <summary>
    /// "00" pads to at least two digits: 7 shows as "07", while 123 stays "123".
    /// </summary>
    public string NumberText => Number.ToString("00");
    public string Name => Channel.Name;
    public string ArtworkUrl => Channel.ArtworkUrl;
}
