// Stand-in for the WPF-UI package: holds only the members this app calls.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// Hosts WPF's sealed PasswordBox. <see cref="Password"/> is kept in sync with the inner box both
/// ways; <see cref="PasswordChanged"/> is raised on every change.
/// </summary>
public class PasswordBox : UserControl
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new PropertyMetadata("", (d, e) => ((PasswordBox)d).OnPasswordPropertyChanged((string?)e.NewValue ?? "")));

    public static readonly RoutedEvent PasswordChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(PasswordChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PasswordBox));

    private readonly System.Windows.Controls.PasswordBox _box = new() { Padding = new Thickness(4, 3, 4, 3) };

    public PasswordBox()
    {
        _box.PasswordChanged += OnInnerPasswordChanged;
        Content = _box;
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    private void OnPasswordPropertyChanged(string value)
    {
        // Writing the inner box raises its PasswordChanged, which raises ours (as WPF's box does).
        if (_box.Password != value) _box.Password = value;
    }

    private void OnInnerPasswordChanged(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (Password != _box.Password) SetCurrentValue(PasswordProperty, _box.Password);
        RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
    }
}
