using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Clocky10.Core;
using Clocky10.Support;
using Wpf.Ui.Appearance;

namespace Clocky10.Features.Reports;

/// <summary>
/// Horas por día en barras apiladas por cliente: eje de horas a la izquierda
/// con cuadrícula, día de la semana y número bajo las barras, y barras de
/// hasta 36 px con puntas redondeadas. Dibujo en <see cref="OnRender"/>, con
/// las líneas de la cuadrícula a píxel entero.
/// </summary>
public sealed class DayBarChart : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws when a new Data object is assigned; changes inside the same object do
    /// not trigger it.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(DayChartData), typeof(DayBarChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private const double AxisWidth = 36;
    private const double LabelHeight = 22;
    private const double TopPadding = 8;
    /// <summary>
    /// The tooltip is opened and closed by hand from the mouse handlers and follows the pointer.
    /// </summary>
    private readonly ToolTip _toolTip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };

    /// <summary>Última celda destacada; el tooltip sólo se rehace al cambiar.</summary>
    private int _hoverDay = -1;

    public DayBarChart()
    {
        _toolTip.PlacementTarget = this;
        // ApplicationThemeManager.Changed is static; unhooking on Unloaded stops it keeping the
        // chart alive once removed.
        Loaded += (_, _) => ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    public DayChartData? Data
    {
        get => (DayChartData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    private void OnThemeChanged(ApplicationTheme theme, Color accent) => InvalidateVisual();

    /// <summary>Pincel por clave de recurso, con uno de reserva si no se encuentra.</summary>
    private Brush Resource(string key, Brush fallback)
        => TryFindResource(key) as Brush ?? fallback;

    /// <summary>Eje a la izquierda, anchura útil y ancho de cada día en píxeles de maqueta.</summary>
    private (double axis, double plotWidth, double cellWidth) Layout(int count)
    {
        // At least 1 px, so zero width or zero days never divides by zero.
        var plotWidth = Math.Max(1, ActualWidth - AxisWidth);
        var cellWidth = plotWidth / Math.Max(1, count);
        return (AxisWidth, plotWidth, cellWidth);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn with no days or under 60 px in either direction.
        if (Data is not { Days.Count: > 0 } data || ActualWidth < 60 || ActualHeight < 60)
            return;

        var textBrush = Resource("TextFillColorSecondaryBrush", Brushes.Gray);
        var gridPen = new Pen(Resource("DividerStrokeColorDefaultBrush", Brushes.LightGray), 1);
        gridPen.Freeze();
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var culture = CultureInfo.CurrentCulture;
        var typeface = new Typeface(SystemFonts.MessageFontFamily,
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var cal = LocalCalendar.Current;

        // Days must be distinct (ToDictionary throws on duplicates) and hold start-of-day values,
        // since buckets are looked up by StartOfDay.
        var dayIndex = data.Days.Select((d, i) => (d, i)).ToDictionary(x => x.d, x => x.i);

        // Horas totales por día, sumando cada bucket al día en el que cae.
        var daily = new double[data.Days.Count];
        foreach (var b in data.Buckets)
        {
            // Buckets on days outside Days are ignored.
            if (dayIndex.TryGetValue(cal.StartOfDay(b.Day), out var i))
                daily[i] += b.Time.TotalHours;
        }

        // At least 1 h, so an empty chart still has a scale and no division by zero.
        var max = Math.Max(1, daily.Max());
        // Paso entero de horas: 1, 2 o 4, o un quinto del máximo redondeado hacia arriba.
        var step = max <= 4 ? 1 : max <= 8 ? 2 : max <= 20 ? 4 : Math.Ceiling(max / 5);
        var top = Math.Ceiling(max / step) * step;

        var baseline = ActualHeight - LabelHeight;
        var height = Math.Max(1, baseline - TopPadding);

        var (axis, plotWidth, cellWidth) = Layout(data.Days.Count);

        // The small tolerance keeps the top line despite floating-point drift.
        for (double v = 0; v <= top + 0.001; v += step)
        {
            // Rounded to a whole pixel plus 0.5 so the 1 px line lands on a pixel centre and stays
            // sharp.
            var y = Math.Round(baseline - v / top * height) + 0.5;
            dc.DrawLine(gridPen, new Point(axis, y), new Point(axis + plotWidth, y));
            var label = new FormattedText(v.ToString("0", culture) + " h", culture,
                FlowDirection.LeftToRight, typeface, 11, textBrush, pixelsPerDip);
            dc.DrawText(label, new Point(axis - 6 - label.Width, y - label.Height / 2));
        }

        // 60% of the column, kept between 2 and 36 px.
        var barWidth = Math.Max(2, Math.Min(36, cellWidth * 0.6));
        var drawn = new double[data.Days.Count];
        // Sorted by client name so stacks keep the same order every day.
        foreach (var b in data.Buckets.OrderBy(b => b.ClientName, StringComparer.CurrentCulture))
        {
            if (!dayIndex.TryGetValue(cal.StartOfDay(b.Day), out var i)) continue;
            var hours = b.Time.TotalHours;
            var y0 = baseline - drawn[i] / top * height;
            var y1 = baseline - (drawn[i] + hours) / top * height;
            drawn[i] += hours;
            var x = axis + cellWidth * i + (cellWidth - barWidth) / 2;
            // At least 0.5 px high so very short buckets stay visible.
            var rect = new Rect(x, y1, barWidth, Math.Max(0.5, y0 - y1));
            dc.DrawRoundedRectangle(Design.BrushFor(b.ClientKey), null, rect, 2, 2);
        }

        // Día ("Lun 4") bajo cada barra; cuando la columna es demasiado
        // estrecha se salta alguno.
        var labelStep = Math.Max(1, (int)Math.Ceiling(46 / cellWidth));
        for (var i = 0; i < data.Days.Count; i += labelStep)
        {
            var text = new FormattedText(DayLabel(data.Days[i], culture), culture,
                FlowDirection.LeftToRight, typeface, 11, textBrush, pixelsPerDip);
            var x = axis + cellWidth * i + cellWidth / 2 - text.Width / 2;
            // Keeps the first label from running left of the axis.
            dc.DrawText(text, new Point(Math.Max(axis - 4, x), baseline + 5));
        }

        // Área de interacción uniforme: toda la franja de cada día responde al
        // pasar, aunque la barra sea más estrecha. Con un pincel transparente
        // la superficie entra en el hit-testing.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    private static string DayLabel(DateTimeOffset day, CultureInfo culture)
    {
        var d = day.ToLocalTime();
        // TrimEnd drops the trailing dot some cultures add to abbreviations.
        var weekday = culture.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek).TrimEnd('.');
        return $"{weekday} {d.Day}";
    }

    /// <summary>
    /// Tooltip "Lun 4" con el total del día y el desglose por cliente, sacado
    /// de los buckets. Se rehace sólo al cambiar de columna, no en cada píxel.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Data is not { Days.Count: > 0 } data) return;

        var (axis, _, cellWidth) = Layout(data.Days.Count);
        var x = e.GetPosition(this).X;
        // Floor, not a cast, so a point just left of the axis gives -1 rather than 0.
        var index = (int)Math.Floor((x - axis) / cellWidth);

        // Fuera del eje, o pasado el último día (el ancho real no lo capa).
        if (index < 0 || index >= data.Days.Count)
        {
            _toolTip.IsOpen = false;
            _hoverDay = -1;
            return;
        }
        if (index == _hoverDay) return;
        _hoverDay = index;

        var cal = LocalCalendar.Current;
        var parts = data.Buckets
            .Where(b => cal.IsSameDay(b.Day, data.Days[index]))
            .OrderByDescending(b => b.Time)
            .ToList();
        var total = parts.Aggregate(TimeSpan.Zero, (acc, b) => acc + b.Time);
        var lines = new List<string> { $"{DayLabel(data.Days[index], CultureInfo.CurrentCulture)} · {DurationFormat.Short(total)}" };
        lines.AddRange(parts.Select(b => $"{b.ClientName}: {DurationFormat.Short(b.Time)}"));

        // Closed and reopened so it shows the new content at the current mouse position.
        _toolTip.IsOpen = false;
        _toolTip.Content = string.Join("\n", lines);
        _toolTip.IsOpen = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _toolTip.IsOpen = false;
        _hoverDay = -1;
    }
}
