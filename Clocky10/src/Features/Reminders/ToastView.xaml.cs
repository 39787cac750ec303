using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Clocky10.Features.Reminders;

/// <summary>
/// Aviso breve: un icono y un texto.
/// </summary>
public partial class ToastView : UserControl
{
    public ToastView(string text, SymbolRegular symbol)
    {
        // Label and Icon exist only after InitializeComponent, so it must run first.
        InitializeComponent();
        Label.Text = text;
        Icon.Symbol = symbol;
    }
}
