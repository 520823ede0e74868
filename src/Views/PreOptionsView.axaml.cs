/*
 * Avalonia control that displays a PreOptionsViewModel and loads its XAML layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class PreOptionsView : ReactiveUserControl<PreOptionsViewModel>
{
    public PreOptionsView()
    {
        // An empty activation block still lets ReactiveUI activate the bound view model.
        this.WhenActivated(_ => { });
        InitializeComponent();
    }
}
