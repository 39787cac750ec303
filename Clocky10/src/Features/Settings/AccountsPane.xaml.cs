/*
 * Defines a WPF user control whose constructor only loads its XAML-declared layout.
 */
namespace Clocky10.Features.Settings;

public partial class AccountsPane : System.Windows.Controls.UserControl {
    public AccountsPane() {
        InitializeComponent();
    }
}
