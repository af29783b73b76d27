/*
 * Builds audio or subtitle track option lists from (Id, Name) pairs, marking the entry whose id
 * equals selectedId; subtitle lists gain a leading Off entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyvofen.Windows.Models;

public sealed record PlayerTrackOption(
    int Id,
    string Label,
    bool IsSelected,
    bool IsHighlighted = false,
    string? Detail = null)
{
    public static IReadOnlyList<PlayerTrackOption> FromDescriptions(
        IEnumerable<(int Id, string Name)>? descriptions,
        int selectedId,
        bool subtitles)
    {
        // Null input counts as empty; negative ids are dropped and only the first entry per id
        // survives.
        var tracks = (descriptions ?? [])
            .Where(track => track.Id >= 0)
            .DistinctBy(track => track.Id)
            .ToArray();
        // With no usable tracks, subtitles get no Off entry either.
        if (tracks.Length == 0)
        {
            return [];
        }

        var options = new List<PlayerTrackOption>();
        if (subtitles)
        {
            // Id -1 stands for Off, so passing selectedId -1 selects it.
            options.Add(new PlayerTrackOption(-1, "Off", selectedId == -1));
        }

        for (var index = 0; index < tracks.Length; index++)
        {
            // Blank names get a one-based position label counted after filtering, e.g. the second
            // kept unnamed audio track becomes "Audio 2".
            var label = string.IsNullOrWhiteSpace(tracks[index].Name)
                ? $"{(subtitles ? "Subtitle" : "Audio")} {index + 1}"
                : tracks[index].Name;
            options.Add(new PlayerTrackOption(tracks[index].Id, label, tracks[index].Id == selectedId));
        }

        return options;
    }
}
