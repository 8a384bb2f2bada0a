/*
 * Asks for one line of text, trimming it and checking it with an optional validator that returns
 * an error message or null. Each text change reruns the check, shows the error and turns OK on or
 * off. OK runs the check once more before it closes the dialog with a true result.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cytezo.App.Views;

public partial class InputDialog : Window
{
    private readonly Func<string, string?>? _validate;

    /// <summary>
    /// Both the validator and the caller see the text without leading or trailing whitespace.
    /// </summary>
    public string Value => Input.Text.Trim();

    public InputDialog(string title, string message, string initialText,
        Func<string, string?>? validate, bool selectStem, string confirmText)
    {
        InitializeComponent();
        _validate = validate;

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = confirmText;

        Input.Text = initialText;
        Loaded += (_, _) =>
        {
            Input.Focus();
            // With selectStem, only the name before the extension is selected, so "report.pdf"
            // selects "report" (10 − 4 = 6 characters). Otherwise the whole text is selected.
            var caret = selectStem && Path.GetExtension(initialText).Length > 0
                ? initialText.Length - Path.GetExtension(initialText).Length
                : initialText.Length;
            Input.Select(0, Math.Max(0, caret));
            Validate();
        };
    }

    private bool Validate()
    {
        // With no validator, error stays null, so any input is accepted.
        var error = _validate?.Invoke(Value);
        ErrorText.Text = error ?? string.Empty;
        ErrorText.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        OkButton.IsEnabled = error is null;
        return error is null;
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Input.Text in the constructor raises this event before Loaded. Those calls are
        // skipped, and the Loaded handler runs the first check.
        if (IsLoaded)
            Validate();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Validate())
            DialogResult = true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }
}
