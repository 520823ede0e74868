/*
 * Controls the license page: Next is enabled only while the license is accepted. When the
 * installer names a EULA, its path is resolved under a Files folder in the current directory.
 */
using System;
using System.IO;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using ReactiveUI;
using System.Reactive.Linq;



namespace Keysight.SmartInstaller.ViewModels.Pages
{
    public class LicenseViewModel : PageViewModelBase
    {
        private bool _licenseAccepted;
        private string _licenseText;
        private bool _canNavigateNext;
        private string pdfPath;


        public LicenseViewModel(InstallationContext context)
        {
            // Forward slashes become the platform separator, e.g. "docs/eula.pdf" on Windows gives
            // "<cwd>\Files\docs\eula.pdf". A null or blank value leaves PdfPath unset.
            string eulaPath = context.Installer.EULA?.Replace('/', Path.DirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(eulaPath))
            {
                this.PdfPath = Path.Combine(Directory.GetCurrentDirectory(), "Files", eulaPath);
            }

            // WhenAnyValue emits the initial false right away, so CanNavigateNext starts false and
            // then follows every change to LicenseAccepted.
            this.WhenAnyValue(x => x.LicenseAccepted).Subscribe(_ => UpdateCanNavigateNext());
        }

        public bool LicenseAccepted
        {
            get => _licenseAccepted;
            set => this.RaiseAndSetIfChanged(ref _licenseAccepted, value);
        }
        
        public override bool CanNavigateNext
        {
            get => _canNavigateNext;
            protected set => this.RaiseAndSetIfChanged(ref _canNavigateNext, value);
        }

        public string PdfPath
        {
            get => pdfPath;
            set => this.RaiseAndSetIfChanged(ref pdfPath, value);
        }

        public override bool CanNavigatePrevious => true;


        private void UpdateCanNavigateNext()
        {
            CanNavigateNext = LicenseAccepted;
        }
    }
}
