using System.IO;
using System.Windows;
using Cytezo.App.Views;

namespace Cytezo.App.Services;

/// <summary>The colour and icon of a dialog.</summary>
public enum DialogTone
{
    Info,
    Warning,
    Danger,
}

/// <summary>What a confirmation (or, with no <see cref="CancelText"/>, a message) dialog shows.</summary>
public sealed class ConfirmRequest
{
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public DialogTone Tone { get; init; } = DialogTone.Info;
    public string ConfirmText { get; init; } = "OK";
    /// <summary>Null: a message with a single button; Esc closes it.</summary>
    public string? CancelText { get; init; } = "Hủy";
    public IReadOnlyList<KeyValuePair<string, string>> Details { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    public string? Warning { get; init; }
    /// <summary>When set, a checkbox with this text must be ticked before the confirm button enables.</summary>
    public string? AcknowledgeText { get; init; }
}

/// <summary>The dialogs the view model opens, kept behind an interface so its logic runs without a window.</summary>
public interface IDialogService
{
    void ShowMessage(string title, string message, DialogTone tone);
    bool Confirm(ConfirmRequest request);
    string? Prompt(string title, string message, string initialText, Func<string, string?>? validate, bool selectStem, string confirmText);
    string? PickFolder(string? start);
    string? PickSaveFile(string fileName, string filter);
}

/// <summary>Opens Views/ConfirmDialog, Views/InputDialog and the system folder/save pickers over the active window.</summary>
public sealed class WpfDialogService : IDialogService
{
    public void ShowMessage(string title, string message, DialogTone tone) =>
        Confirm(new ConfirmRequest { Title = title, Message = message, Tone = tone, ConfirmText = "Đóng", CancelText = null });

    public bool Confirm(ConfirmRequest request)
    {
        var dialog = new ConfirmDialog(request);
        SetOwner(dialog);
        return dialog.ShowDialog() == true;
    }

    public string? Prompt(string title, string message, string initialText, Func<string, string?>? validate, bool selectStem, string confirmText)
    {
        var dialog = new InputDialog(title, message, initialText, validate, selectStem, confirmText);
        SetOwner(dialog);
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }

    public string? PickFolder(string? start)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Chọn thư mục để quét" };
        if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
            dialog.InitialDirectory = start;
        return dialog.ShowDialog(Owner()) == true ? dialog.FolderName : null;
    }

    public string? PickSaveFile(string fileName, string filter)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = filter, OverwritePrompt = true };
        return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
    }

    /// <summary>The window a dialog belongs to: the active one, else the main window once it is shown.</summary>
    private static Window? Owner()
    {
        var app = Application.Current;
        if (app is null) return null;
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
               ?? (app.MainWindow is { IsVisible: true } main ? main : null);
    }

    private static void SetOwner(Window dialog)
    {
        if (Owner() is { } owner && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
