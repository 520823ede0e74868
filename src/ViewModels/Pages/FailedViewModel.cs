/*
 * A page hidden from display (Display is false) with navigation blocked both ways; its setter
 * discards assigned values.
 */
namespace Keysight.SmartInstaller.ViewModels.Pages
{
    public class FailedViewModel : PageViewModelBase
    {
        public override bool CanNavigateNext
        {
            get => false;
            protected set { }
        }

        public override bool CanNavigatePrevious => false;

        public override bool Display => false;
    }
}
