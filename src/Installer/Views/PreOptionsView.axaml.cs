using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public class PreOptionsView : ReactiveUserControl<PreOptionsViewModel>
{
    public PreOptionsView()
    {
        this.WhenActivated(_ => { });
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
