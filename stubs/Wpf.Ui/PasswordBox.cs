// Stand-in for the WPF-UI package: holds only the members this app calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Wpf.Ui.Controls;

/// <summary>
/// Hosts WPF's sealed PasswordBox. <see cref="Password"/> is a two-way bindable dependency property
/// kept in sync with the inner box both ways; <see cref="PasswordChanged"/> is raised on every change.
/// </summary>
public class PasswordBox : UserControl
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((PasswordBox)d).OnPasswordPropertyChanged((string?)e.NewValue ?? ""))
        { DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox),
        new PropertyMetadata("", (d, e) => ((PasswordBox)d)._placeholder.Text = (string?)e.NewValue ?? ""));

    public static readonly RoutedEvent PasswordChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(PasswordChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PasswordBox));

    private readonly System.Windows.Controls.PasswordBox _box = new() { Padding = new Thickness(4, 3, 4, 3) };
    private readonly TextBlock _placeholder = new()
    {
        IsHitTestVisible = false, Opacity = 0.6, Margin = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center,
    };

    public PasswordBox()
    {
        _box.PasswordChanged += OnInnerPasswordChanged;
        Content = new Grid { Children = { _box, _placeholder } };
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    /// <summary>Moves keyboard focus into the inner box.</summary>
    public new bool Focus() => _box.Focus();

    private void OnPasswordPropertyChanged(string value)
    {
        // Writing the inner box raises its PasswordChanged, which raises ours (as WPF's box does).
        if (_box.Password != value) _box.Password = value;
    }

    private void OnInnerPasswordChanged(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (Password != _box.Password) SetCurrentValue(PasswordProperty, _box.Password);
        _placeholder.Visibility = _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
    }
}
