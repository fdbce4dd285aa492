/*
 * Shows dialog view-models in modal windows and wraps the standard open, save and folder dialogs.
 * Show builds a window whose content is the view-model and listens to its CloseRequested event
 * while ShowDialog blocks. It unhooks that listener afterwards. Confirm, Alert, Prompt and
 * PromptNumber build a message or prompt view-model and turn the modal result into a bool, a
 * string or a number. Each method returns false or null when the user cancels or closes the
 * window.
 */
using System.Windows;
using CLICK.Desktop.ViewModels;
using Microsoft.Win32;

namespace CLICK.Desktop.Services;

/// <summary>Boîtes de dialogue : fenêtres modales pour les view-models de dialogue, et dialogues standard de fichiers.</summary>
public sealed class DialogService
{
    public bool? Show(DialogViewModelBase dialog)
    {
        // The owner is used only when it is visible; otherwise the dialog opens unowned, so
        // dialogs can appear before the main window is shown.
        var owner = System.Windows.Application.Current.MainWindow;
        var window = new Window
        {
            Title = dialog.Title,
            Width = dialog.DialogWidth,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height,
            Content = dialog,
            Owner = owner is { IsVisible: true } ? owner : null,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };
        // A null result closes the window without setting DialogResult, so ShowDialog returns
        // false. Setting true or false closes the window and makes ShowDialog return that value.
        void OnClose(bool? result)
        {
            if (result is null) window.Close();
            else window.DialogResult = result;
        }
        dialog.CloseRequested += OnClose;
        // The handler is removed in finally so the view-model keeps no reference to this window
        // after it closes.
        try { return window.ShowDialog(); }
        finally { dialog.CloseRequested -= OnClose; }
    }

    /// <summary>
    /// Only an explicit true counts, so Cancel or the window's close button both give false. The
    /// danger flag only changes the message kind.
    /// </summary>
    public bool Confirm(string title, string message, string okText = "Confirmer", bool danger = false) =>
        Show(new MessageDialogViewModel(title, message, okText, "Annuler", danger ? MessageKind.Danger : MessageKind.Question)) == true;

    public void Alert(string title, string message, MessageKind kind = MessageKind.Info) =>
        Show(new MessageDialogViewModel(title, message, "OK", "", kind));

    public string? Prompt(string title, string message, string label, string initial = "", bool required = false, bool multiline = false)
    {
        var vm = new PromptDialogViewModel(title, message, label, initial, required, multiline);
        // Value is read only when the dialog returned true; otherwise the result is null even if
        // text was typed.
        return Show(vm) == true ? vm.Value : null;
    }

    public decimal? PromptNumber(string title, string message, string label, decimal? initial = null)
    {
        // The initial number is formatted with up to three decimals, so 12.5 becomes "12.5" and
        // 3.14159 becomes "3.142". The prompt is always required and numeric, and the result comes
        // from vm.Number.
        var vm = new PromptDialogViewModel(title, message, label, initial?.ToString("0.###") ?? "", true, false) { Numeric = true };
        return Show(vm) == true ? vm.Number : null;
    }

    public string? OpenFile(string filter, string title)
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SaveFile(string filter, string fileName)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
