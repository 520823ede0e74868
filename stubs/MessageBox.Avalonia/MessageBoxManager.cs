// Stand-in for MessageBox.Avalonia (not served by the registry here): creates the message boxes the installer shows.
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia;

public static class MessageBoxManager
{
    public static MessageBoxStandard GetMessageBoxStandard(string title, string text, ButtonEnum buttons) =>
        new(title, text, buttons);
}
