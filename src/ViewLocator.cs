/*
 * Data template that creates a view for each page view model by rewriting the view model's type
 * name.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Keysight.SmartInstaller.ViewModels;

namespace Keysight.SmartInstaller;

/// <summary>
/// Shows Keysight.SmartInstaller.ViewModels.Pages.XViewModel as Keysight.SmartInstaller.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        var name = data!.GetType().FullName!.Replace("ViewModels.Pages", "Views").Replace("ViewModel", "View");
        var type = Type.GetType(name);

        // If no type matches the rewritten name, a TextBlock showing that name is returned instead
        // of throwing.
        return type is null ? new TextBlock { Text = "Not Found: " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data)
    {
        return data is PageViewModelBase;
    }
}
