/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Keysight.SmartInstaller
{
    public partial class LicenseViewer : UserControl
    {
        public LicenseViewer()
        {
            // Builds the controls declared in XAML, so it must run before any of them is accessed.
            InitializeComponent();
        }
    }
}
