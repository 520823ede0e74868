/*
 * Code-behind for an Avalonia user control typed to InstallViewModel: it registers a ReactiveUI
 * activation hook and loads the XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views
{
    public partial class InstallView : ReactiveUserControl<InstallViewModel>
    {
        public InstallView()
        {
            // The activation callback is empty, so no subscriptions are tied to this view's
            // activation or disposed on deactivation.
            this.WhenActivated(disposables => { });
            InitializeComponent();
        }
    }
}
