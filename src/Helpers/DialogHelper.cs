/*
 * Shows a standard modal message box over the main window and returns the clicked button. The work
 * runs on the UI thread, so any thread can await it, but a desktop lifetime with a main window
 * must exist.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace Keysight.SmartInstaller.Helpers;

public static class DialogHelper
{
    public static async Task<ButtonResult> CreateDialog(string title, string message, ButtonEnum buttons)
        => await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var messageBox = MessageBoxManager.GetMessageBoxStandard(
                title,
                message,
                buttons);

            var lifetime = Avalonia.Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

            return await messageBox.ShowWindowDialogAsync(lifetime!.MainWindow!);
        });
}
