/*
 * Stateless converters that catalogue page markup binds to: upper-casing text, matching a tile to
 * the selected item, formatting a programme's time range, remaining time and progress, and
 * numbering channels from their list position.
 */
using System.Collections;
using Avalonia.Data.Converters;
using Cyvofen.Windows.Models;
using Cyvofen.Windows.Services;

namespace Cyvofen.Windows.Views;

// Converters of the catalogue pages.
public static class CatalogueConverters
{
    /// <summary>
    /// Null text stays null instead of failing.
    /// </summary>
    public static readonly IValueConverter Upper = new FuncValueConverter<string?, string?>(text => text?.ToUpperInvariant());

    // True when both values are the same object (a tile and the selected item).
    public static readonly IMultiValueConverter IsSame = new FuncMultiValueConverter<object?, bool>(values =>
        values.ToList() is [{ } first, var second] && ReferenceEquals(first, second));

    /// <summary>
    /// No programme gives empty text.
    /// </summary>
    public static readonly IValueConverter Range = new FuncValueConverter<Programme?, string>(programme =>
        programme is null ? "" : TimeFormat.Range(programme.Start, programme.End));

    /// <summary>
    /// The time range and the remaining time, joined by a middle dot.
    /// </summary>
    public static readonly IValueConverter RangeAndRemaining = new FuncValueConverter<Programme?, string>(programme =>
        programme is null ? "" : $"{TimeFormat.Range(programme.Start, programme.End)} · {TimeFormat.Remaining(programme.End)}");

    /// <summary>
    /// No programme draws an empty progress bar.
    /// </summary>
    public static readonly IValueConverter Progress = new FuncValueConverter<Programme?, double>(programme => programme?.Progress ?? 0);

    // The channel's place in the list, from 1.
    public static readonly IMultiValueConverter ChannelNumber = new FuncMultiValueConverter<object?, string>(values =>
        values.ToList() is [{ } item, IList items] && items.IndexOf(item) is >= 0 and var index ? (index + 1).ToString() : "");
}
