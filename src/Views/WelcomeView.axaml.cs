/*
 * Reactive user control typed to WelcomeViewModel that hooks activation and loads its markup.
 */
using Avalonia.ReactiveUI;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class WelcomeView : ReactiveUserControl<ViewModels.Pages.WelcomeViewModel>
{
    public WelcomeView()
    {
        // Even an empty WhenActivated lets ReactiveUI activate the view model when this view
        // activates.
        this.WhenActivated(disposables => { });
        InitializeComponent();
    }
}
