/*
 * Wraps a category with a hidden flag. Setting IsVisible from the view flips the flag, raises both
 * property names and passes the new hidden state to the callback. SetSilently makes the same
 * change without calling back.
 */
using Cyvofen.Windows.Models;

namespace Cyvofen.Windows.ViewModels;

// A Live category row in Settings: the view switches IsVisible, the page reads IsHidden.
public sealed class HiddenCategoryOption(CategoryRecord category, bool isHidden, Action<bool> onHiddenChanged) : ObservableObject
{
    private bool _isHidden = isHidden;

    public CategoryRecord Category { get; } = category;
    public string Name => Category.Name;
    public string CountText => $"{Category.ItemCount:N0}";
    public bool IsHidden => _isHidden;

    public bool IsVisible
    {
        get => !_isHidden;
        set { if (_isHidden != value) return; SetSilently(!value); onHiddenChanged(!value); }
    }

    public void SetSilently(bool hidden)
    {
        if (_isHidden == hidden) return;
        _isHidden = hidden;
        Raise(nameof(IsHidden), nameof(IsVisible));
    }
}
