/*
 * Implements a message box window with an icon, title, message, OK button and optional Cancel
 * button. Each static helper builds a dialog through Show, which fills the controls via
 * ConfigureDialog, then awaits ShowDialogAsync for the answer. Every button handler stores its
 * answer in Result before closing. That way the modal path, which reads the close value, and the
 * ownerless path, which reads Result after Closed, report the same outcome.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace PelvaVex.UI.Views;

public partial class MessageDialog : Window
{
    /// <summary>
    /// None is the enum's default value, so it is also what callers get when the window closes
    /// without any button being pressed.
    /// </summary>
    public enum DialogResult
    {
        None,
        OK,
        Cancel
    }

    public enum DialogType
    {
        Info,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// Set only by the button handlers; stays None if the window is closed some other way.
    /// </summary>
    public DialogResult Result { get; private set; } = DialogResult.None;

    public MessageDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// ダイアログを作成して設定
    /// </summary>
    public static MessageDialog Show(Window? owner, string message, string title, DialogType type = DialogType.Info, bool showCancelButton = false)
    {
        var dialog = new MessageDialog();
        dialog.ConfigureDialog(message, title, type, showCancelButton);
        
        // The owner is only used here for centering; attaching it to the window happens later in
        // ShowDialogAsync, and without an owner the default startup location is kept.
        if (owner != null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        
        return dialog;
    }

    /// <summary>
    /// 情報メッセージを表示
    /// </summary>
    public static async Task<DialogResult> ShowInfo(Window? owner, string message, string title = "情報")
    {
        var dialog = Show(owner, message, title, DialogType.Info);
        return await ShowDialogAsync(dialog, owner);
    }

    /// <summary>
    /// 成功メッセージを表示
    /// </summary>
    public static async Task<DialogResult> ShowSuccess(Window? owner, string message, string title = "成功")
    {
        var dialog = Show(owner, message, title, DialogType.Success);
        return await ShowDialogAsync(dialog, owner);
    }

    /// <summary>
    /// 警告メッセージを表示
    /// </summary>
    public static async Task<DialogResult> ShowWarning(Window? owner, string message, string title = "警告")
    {
        var dialog = Show(owner, message, title, DialogType.Warning);
        return await ShowDialogAsync(dialog, owner);
    }

    /// <summary>
    /// エラーメッセージを表示
    /// </summary>
    public static async Task<DialogResult> ShowError(Window? owner, string message, string title = "エラー")
    {
        var dialog = Show(owner, message, title, DialogType.Error);
        return await ShowDialogAsync(dialog, owner);
    }

    /// <summary>
    /// 確認ダイアログを表示
    /// </summary>
    public static async Task<DialogResult> ShowConfirm(Window? owner, string message, string title = "確認")
    {
        // The only helper that shows Cancel; it reuses the Warning icon and colour, so callers
        // should test for OK rather than for a non-Cancel result.
        var dialog = Show(owner, message, title, DialogType.Warning, showCancelButton: true);
        return await ShowDialogAsync(dialog, owner);
    }

    /// <summary>
    /// Shows the dialog modally over its owner; without an owner it is shown on its own and
    /// resolves when it closes.
    /// </summary>
    private static async Task<DialogResult> ShowDialogAsync(MessageDialog dialog, Window? owner)
    {
        if (owner != null)
        {
            // ShowDialog returns the value passed to Close, or default(DialogResult), which is
            // None, if closed without a value.
            return await dialog.ShowDialog<DialogResult>(owner);
        }

        // Ownerless windows cannot use ShowDialog, so completion is signalled from the Closed
        // event instead.
        var closed = new TaskCompletionSource();
        // TrySetResult is used so that a repeated Closed event cannot throw.
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
        // Show returns no value, so the answer is read from Result, which each button handler set
        // before closing.
        return dialog.Result;
    }

    private void ConfigureDialog(string message, string title, DialogType type, bool showCancelButton)
    {
        // メッセージを設定
        MessageText.Text = message;
        TitleText.Text = title;
        
        // キャンセルボタンの表示/非表示
        CancelButton.IsVisible = showCancelButton;
        
        // タイプに応じた設定
        switch (type)
        {
            // Every DialogType member has a case, so the icon and colour are always replaced.
            case DialogType.Info:
                IconText.Text = "ℹ";
                // If the icon is not wrapped in a Border, only the glyph changes and the
                // background keeps its XAML value.
                if (IconText.Parent is Border infoBorder)
                {
                    infoBorder.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#FF5A67D8"));
                }
                break;
                
            case DialogType.Success:
                IconText.Text = "✓";
                if (IconText.Parent is Border successBorder)
                {
                    successBorder.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#FF10B981"));
                }
                break;
                
            case DialogType.Warning:
                IconText.Text = "⚠";
                if (IconText.Parent is Border warningBorder)
                {
                    warningBorder.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#FFF59E0B"));
                }
                break;
                
            case DialogType.Error:
                IconText.Text = "✕";
                if (IconText.Parent is Border errorBorder)
                {
                    errorBorder.Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#FFEF4444"));
                }
                break;
        }
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.OK;
        // The value passed to Close becomes the return value of ShowDialog in the owned path.
        Close(Result);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        Close(Result);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // The title-bar close button counts as Cancel even when the Cancel button itself is
        // hidden.
        Result = DialogResult.Cancel;
        Close(Result);
    }
}
