/*
 * Avalonia user control for the destination page, typed to its ReactiveUI view model.
 */
using Avalonia.ReactiveUI;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class DestinationView : ReactiveUserControl<ViewModels.Pages.DestinationViewModel>
{
    public DestinationView()
    {
        // Registering activation, even empty, lets an activatable view model activate alongside
        // this view.
        this.WhenActivated(x => { });
        InitializeComponent();
    }
}
