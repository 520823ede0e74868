/*
 * A license page view bound to LicenseViewModel through ReactiveUI, with its layout taken from
 * XAML markup loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class LicenseView : ReactiveUserControl<LicenseViewModel>
{
    public LicenseView()
    {
        this.WhenActivated(disposables => { });
        // Builds this control's visual tree from its matching XAML at runtime, so named children
        // and bindings exist only after this call.
        AvaloniaXamlLoader.Load(this);
    }
}
