using System.Windows.Media;
using Clocky10.Core;
using Clocky10.Support;

namespace Clocky10.Features.Panel;

/// <summary>
/// Una pestaña de cuenta para el panel: un punto de color, resaltada si es la cuenta activa.
/// </summary>
public sealed class AccountChip
{
    private readonly ClickUpAccount _account;

    public AccountChip(ClickUpAccount account, int index, bool isActive)
    {
        _account = account;
        IsActive = isActive;
        DotBrush = Design.BrushFor(_account);
        FillBrush = isActive ? Design.BrushFor(_account, 0.18) : Brushes.Transparent;
        // Inactive chips get a transparent fill and a fixed grey outline. Only the active one is
        // tinted with the account colour.
        StrokeBrush = isActive ? Design.BrushFor(_account, 0.55) : Design.Brush(Color.FromRgb(128, 128, 128), 0.30);
        // Shortcuts cover only Ctrl+1 to Ctrl+9. Index 0 shows Ctrl+1, index 8 shows Ctrl+9, and
        // from index 9 on the tooltip is the name alone.
        Tooltip = index < 9 ? $"{_account.Name} (Ctrl+{index + 1})" : _account.Name;
    }

    public string Id => _account.Id;
    public string Name => _account.Name;
    public bool IsActive { get; }

    public Brush DotBrush { get; }
    public Brush FillBrush { get; }
    public Brush StrokeBrush { get; }
    public string Tooltip { get; }
}
