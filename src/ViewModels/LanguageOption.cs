/*
 * Holds a language key, display name and category count for display.
 */
using System.Text.Json;
using System.Windows.Input;

namespace Cyvofen.Windows.ViewModels;

public sealed record LanguageOption(string Key, string Name, int CategoryCount)
{
    /// <summary>
    /// An empty key shows only the name; otherwise the count is appended, e.g. "French · 3".
    /// </summary>
    public string Label => Key.Length == 0 ? Name : $"{Name} · {CategoryCount}";
}
