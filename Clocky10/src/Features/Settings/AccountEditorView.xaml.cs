/*
 * Code-behind that keeps the token PasswordBox and its AccountEditorViewModel in step both ways,
 * because the box's text is set here rather than bound. Attach moves the event subscriptions when
 * the DataContext changes or the control loads or unloads, and fills the box with the current
 * token. Model-side writes go through SetBox, which raises _syncing so PasswordChanged does not
 * push the same text back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clocky10.Support;

namespace Clocky10.Features.Settings;

public partial class AccountEditorView : UserControl
{
    AccountEditorViewModel? _model;
    /// <summary>
    /// True only while SetBox writes the box; the finally in SetBox resets it even if the write
    /// throws.
    /// </summary>
    bool _syncing;

    public AccountEditorView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => Attach(e.NewValue as AccountEditorViewModel);
        Unloaded += (_, _) => Attach(null);
        // Re-attach on Loaded to pick up the inherited DataContext.
        Loaded += (_, _) => Attach(DataContext as AccountEditorViewModel);
    }

    void Attach(AccountEditorViewModel? model)
    {
        // Loaded and DataContextChanged can hand over the same model, and skipping it here avoids
        // subscribing twice.
        if (ReferenceEquals(model, _model))
        {
            return;
        }
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
            _model.ClearTokenRequested -= ClearToken;
        }
        _model = model;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
            _model.ClearTokenRequested += ClearToken;
            SetBox(_model.Token);
        }
    }

    // Mirrors token changes made by the model into the box.
    void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The inequality check skips rewriting the box when it already holds the token, such as
        // right after the user typed it.
        if (e.PropertyName == nameof(AccountEditorViewModel.Token) && _model is not null && TokenBox.Password != _model.Token)
        {
            SetBox(_model.Token);
        }
    }

    void ClearToken() => SetBox("");

    void SetBox(string value)
    {
        _syncing = true;
        try
        {
            TokenBox.Password = value;
        }
        finally
        {
            _syncing = false;
        }
    }

    void TokenBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!_syncing && _model is not null)
        {
            // Each edit copies the box text into the model unless SetBox made the change.
            _model.Token = TokenBox.Password ?? "";
        }
    }

    // Enter runs the connect command and is marked handled so it goes no further.
    void TokenBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _model is null)
        {
            return;
        }
        e.Handled = true;
        if (_model.ConnectCommand.CanExecute(null))
        {
            _model.ConnectCommand.Execute(null);
        }
    }

    void TokenHelp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://app.clickup.com/settings/apps") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ActivityLog.Write($"abrir ayuda del token → ERROR {ex.Message}");
        }
    }
}
