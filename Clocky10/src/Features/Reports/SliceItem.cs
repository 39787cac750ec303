using System.Windows;
using System.Windows.Media;
using Clocky10.Core;

namespace Clocky10.Features.Reports;

/// <summary>
/// Una fila de la lista de top con datos ya formateados.
/// </summary>
public sealed class SliceItem(ReportSlice slice, Brush brush, double barFraction, bool isSelected)
{
    public string Id => slice.Id;
    public string Name => slice.Name;
    public string? Subtitle => slice.Subtitle;
    public bool HasSubtitle => !string.IsNullOrEmpty(slice.Subtitle);
    public string TimeText { get; } = DurationFormat.Short(slice.Time);
    public string PercentText { get; } = DurationFormat.Percent(slice.Fraction);
    public Brush Brush { get; } = brush;
    public bool IsSelected { get; } = isSelected;
    // La barra proporcional ocupa su fracción del ancho disponible; el resto
    // queda vacío hasta completar el 100%.
    public GridLength BarWidth { get; } = new(Math.Clamp(barFraction, 0.012, 1), GridUnitType.Star);
    /// <summary>
    /// The same clamp is used here, so bar and rest always add up to one star.
    /// </summary>
    public GridLength RestWidth { get; } = new(Math.Max(0, 1 - Math.Clamp(barFraction, 0.012, 1)), GridUnitType.Star);
}
