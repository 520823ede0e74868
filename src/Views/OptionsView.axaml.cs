/*
 * Avalonia code-behind for a control showing OptionsViewModel; it registers an empty activation
 * handler, then loads its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class OptionsView : ReactiveUserControl<OptionsViewModel>
{
    public OptionsView()
    {
        // Nothing is registered; subscriptions added to disposables would end on deactivation.
        this.WhenActivated(disposables => { });
        InitializeComponent();
    }
}
