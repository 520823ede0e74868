// Stand-in for MessageBox.Avalonia (not served by the registry here): the sets of buttons a message box shows.
namespace MsBox.Avalonia.Enums;

public enum ButtonEnum
{
    Ok,
    YesNo,
    OkCancel
}
