/*
 * Reactive main window for MainWindowViewModel, loading its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Keysight.SmartInstaller.ViewModels;

namespace Keysight.SmartInstaller.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow()
    {
        // The activation block is empty, so nothing is disposed on deactivation.
        this.WhenActivated(disposables => { });
        AvaloniaXamlLoader.Load(this);
    }
}
