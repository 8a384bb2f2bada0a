/*
 * Shows a modal confirmation built from a ConfirmRequest, hiding the message, details, warning and
 * acknowledgement sections when they are empty. The request's Tone picks the icon colours, the
 * confirm button style and whether Enter triggers Confirm or Cancel. A filled-in acknowledgement
 * text keeps Confirm disabled until its checkbox is ticked. Confirm sets DialogResult to true;
 * Cancel, or Escape, sets it to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cytezo.App.Services;

namespace Cytezo.App.Views;

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Kept after construction so UpdateConfirmEnabled can tell whether an acknowledgement is
    /// required.
    /// </summary>
    private readonly ConfirmRequest _request;

    public ConfirmDialog(ConfirmRequest request)
    {
        InitializeComponent();
        _request = request;

        Title = request.Title;
        TitleText.Text = request.Title;
        MessageText.Text = request.Message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(request.Message) ? Visibility.Collapsed : Visibility.Visible;

        DetailsList.ItemsSource = request.Details;
        DetailsCard.Visibility = request.Details.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        WarningText.Text = request.Warning ?? string.Empty;
        WarningCard.Visibility = string.IsNullOrWhiteSpace(request.Warning) ? Visibility.Collapsed : Visibility.Visible;

        AckText.Text = request.AcknowledgeText ?? string.Empty;
        AckBox.Visibility = string.IsNullOrWhiteSpace(request.AcknowledgeText) ? Visibility.Collapsed : Visibility.Visible;

        ConfirmButton.Content = request.ConfirmText;
        // With no cancel text the Cancel button is hidden and loses IsCancel, so this handler is
        // what still lets Escape close the dialog with a false result.
        if (request.CancelText is null)
        {
            CancelButton.Visibility = Visibility.Collapsed;
            CancelButton.IsCancel = false;
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    DialogResult = false;
                    e.Handled = true;
                }
            };
        }
        else
        {
            CancelButton.Content = request.CancelText;
        }

        // Warning and Danger use a static FindResource lookup made once here, while the default
        // tone uses resource references that follow later changes to those resources.
        switch (request.Tone)
        {
            case DialogTone.Warning:
                IconGlyph.Text = "\uE7BA";
                IconGlyph.Foreground = (System.Windows.Media.Brush)FindResource("WarningStrongBrush");
                IconHost.Background = (System.Windows.Media.Brush)FindResource("WarningSoftBrush");
                ConfirmButton.Style = (Style)FindResource("PrimaryButton");
                // These tones make Enter choose Cancel, but only when a Cancel button is shown;
                // without one, neither button is the default.
                CancelButton.IsDefault = request.CancelText is not null;
                break;
            case DialogTone.Danger:
                IconGlyph.Text = "\uE74D";
                IconGlyph.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                IconHost.Background = (System.Windows.Media.Brush)FindResource("DangerSoftBrush");
                ConfirmButton.Style = (Style)FindResource("DangerButton");
                CancelButton.IsDefault = request.CancelText is not null;
                break;
            default:
                IconGlyph.Text = "\uE946";
                IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryBrush");
                IconHost.SetResourceReference(Border.BackgroundProperty, "SelectionBrush");
                ConfirmButton.Style = (Style)FindResource("PrimaryButton");
                ConfirmButton.IsDefault = true;
                break;
        }

        // Sets the starting enabled state before any checkbox event, so Confirm is disabled from
        // the start when an acknowledgement is required.
        UpdateConfirmEnabled();
        // Focus goes to the default button, which is Cancel for Warning or Danger dialogs that
        // show one.
        Loaded += (_, _) =>
        {
            if (CancelButton.IsDefault)
                CancelButton.Focus();
            else
                ConfirmButton.Focus();
        };
    }

    private void UpdateConfirmEnabled()
    {
        // Confirm is enabled when no acknowledgement is asked for, or when the checkbox is
        // checked; an indeterminate (null) state counts as unchecked.
        ConfirmButton.IsEnabled = string.IsNullOrWhiteSpace(_request.AcknowledgeText) || AckBox.IsChecked == true;
    }

    private void AckBox_Changed(object sender, RoutedEventArgs e) => UpdateConfirmEnabled();

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws InvalidOperationException if the primary button is no longer down,
            // so that case is ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }
}
