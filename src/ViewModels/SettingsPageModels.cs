/*
 * Immutable records holding settings-page data: labelled choices, sections with icons, grouped
 * keyboard shortcuts and credits.
 */
namespace Cyvofen.Windows.ViewModels;

public sealed record SettingsChoice(object Value, string Label)
{
    /// <summary>
    /// Formatting a choice as text yields its label rather than its value.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record SettingsSection(
        string Key,
        string Label,
        string Title,
        string Description,
        Avalonia.Media.Geometry Icon);

public sealed record SettingsShortcutKey(string Text, bool IsCap)
{
    /// <summary>
    /// Exactly one of IsCap and IsText is true for every key.
    /// </summary>
    public bool IsText => !IsCap;
}

public sealed record SettingsShortcut(string Action, IReadOnlyList<SettingsShortcutKey> Keys);

public sealed record SettingsShortcutGroup(string Title, IReadOnlyList<SettingsShortcut> Items);

public sealed record SettingsCredit(string Name, string License);
