/*
 * Item models for the account editor: a team id/name pair, a palette color entry with a notifying
 * selection flag, and a space toggle that reports changes through a callback. Store-driven updates
 * use Sync so they do not echo back.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Clocky10.Features.Settings;

/// <summary>One team choice.</summary>
public sealed record TeamChoice(string Id, string Name);

/// <summary>One selectable space color.</summary>
public sealed partial class ColorDot(int index, Brush brush) : ObservableObject
{
    public int Index { get; } = index;
    public Brush Brush { get; } = brush;
    /// <summary>
    /// Index is zero-based, so the dot at index 0 reads "Color 1".
    /// </summary>
    public string Label => $"Color {Index + 1}";

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>One tracked space toggle.</summary>
public sealed class SpaceToggle(string id, string name, bool isOn, Action<SpaceToggle, bool> changed) : ObservableObject
{
    readonly Action<SpaceToggle, bool> _changed = changed;
    bool _silent;

    public string Id { get; } = id;
    public string Name { get; } = name;

    public bool IsOn
    {
        get => _isOn;
        set
        {
            // SetProperty returns false when the value is unchanged, so the callback fires only on
            // a real change made outside Sync.
            if (!SetProperty(ref _isOn, value) || _silent)
            {
                return;
            }
            _changed(this, value);
        }
    }

    private bool _isOn = isOn;

    public void Sync(bool value)
    {
        // Sync sets the value without calling back; the finally in Sync clears the flag even if a
        // listener throws.
        _silent = true;
        try
        {
            IsOn = value;
        }
        finally
        {
            _silent = false;
        }
    }
}
