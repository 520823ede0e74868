// Stand-in for MessageBox.Avalonia (not served by the registry here): a modal window with a text and the buttons
// that a ButtonEnum names, answering with the ButtonResult of the button clicked.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia;

public class MessageBoxStandard(string title, string text, ButtonEnum buttons)
{
    public async Task<ButtonResult> ShowWindowDialogAsync(Window owner)
    {
        ButtonResult[] results = buttons switch
        {
            ButtonEnum.YesNo => [ButtonResult.Yes, ButtonResult.No],
            ButtonEnum.OkCancel => [ButtonResult.Ok, ButtonResult.Cancel],
            _ => [ButtonResult.Ok]
        };

        var window = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 520,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        foreach (var result in results)
        {
            var button = new Button { Content = result.ToString(), MinWidth = 80 };
            button.Click += (_, _) => window.Close(result);
            buttonPanel.Children.Add(button);
        }
        window.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 16,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, buttonPanel }
        };

        // Closing the window without a button answers like its last button (No, Cancel or Ok).
        return await window.ShowDialog<ButtonResult?>(owner) ?? results[^1];
    }
}
