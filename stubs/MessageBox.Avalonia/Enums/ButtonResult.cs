// Stand-in for MessageBox.Avalonia (not served by the registry here): the button a message box was answered with.
namespace MsBox.Avalonia.Enums;

public enum ButtonResult
{
    Ok,
    Yes,
    No,
    Cancel
}
