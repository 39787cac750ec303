// Stand-in for the WPF-UI package: holds only the members this app calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Controls;

/// <summary>A plain Window that follows the theme brushes.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }
}

/// <summary>A WPF Button whose <see cref="Appearance"/> picks plain colours (Secondary = WPF's own look).</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    private static ControlTemplate? _flat;

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance()
    {
        ClearValue(TemplateProperty);
        ClearValue(BackgroundProperty);
        ClearValue(ForegroundProperty);
        ClearValue(BorderBrushProperty);
        object? back = Appearance switch
        {
            ControlAppearance.Primary => "AccentBrush",
            ControlAppearance.Danger => ApplicationThemeManager.Brush(0xC42B1C),
            _ => null,
        };
        if (back is null) return; // Secondary: WPF's default button
        Template = _flat ??= FlatTemplate();
        if (back is string key) SetResourceReference(BackgroundProperty, key);
        else Background = (Brush)back;
        Foreground = Brushes.White;
        BorderBrush = Brushes.Transparent;
        if (ReadLocalValue(PaddingProperty) == DependencyProperty.UnsetValue)
            SetCurrentValue(PaddingProperty, new Thickness(12, 5, 12, 5));
    }

    private static ControlTemplate FlatTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        foreach (var (target, source) in new[] { (Border.BackgroundProperty, BackgroundProperty),
                     (Border.BorderBrushProperty, BorderBrushProperty), (Border.BorderThicknessProperty, BorderThicknessProperty),
                     (Border.PaddingProperty, PaddingProperty) })
            border.SetValue(target, new TemplateBindingExtension(source));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
        presenter.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = border };
        template.Triggers.Add(new Trigger { Property = IsMouseOverProperty, Value = true, Setters = { new Setter(OpacityProperty, 0.9) } });
        template.Triggers.Add(new Trigger { Property = IsPressedProperty, Value = true, Setters = { new Setter(OpacityProperty, 0.8) } });
        template.Triggers.Add(new Trigger { Property = IsEnabledProperty, Value = false, Setters = { new Setter(OpacityProperty, 0.5) } });
        template.Seal();
        return template;
    }
}

/// <summary>A TextBlock showing one glyph of Segoe Fluent Icons (falling back to Segoe MDL2 Assets).</summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        FontSize = 16;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private static string Glyph(SymbolRegular symbol) => (int)symbol is > 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF)
        ? char.ConvertFromUtf32((int)symbol) : "";
}
