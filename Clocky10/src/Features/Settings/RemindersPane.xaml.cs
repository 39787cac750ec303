/*
 * Code-behind for the reminders settings pane; it only loads its XAML.
 */
using System.Windows.Controls;
namespace Clocky10.Features.Settings;
public partial class RemindersPane : UserControl
{
    public RemindersPane() => InitializeComponent();
}
