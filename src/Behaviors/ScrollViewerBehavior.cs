/*
 * Scrolls a ScrollViewer to its end each time an attached property's value changes. Binding it to
 * data that grows keeps the newest content in view.
 */
using Avalonia;
using Avalonia.Controls;
using System;

namespace Keysight.SmartInstaller.Behaviors
{
    public class ScrollViewerBehavior
    {
        public static readonly AttachedProperty<object> AutoScrollToEndProperty =
            AvaloniaProperty.RegisterAttached<ScrollViewerBehavior, Control, object>("AutoScrollToEnd", null, false);

        public static object GetAutoScrollToEnd(AvaloniaObject obj)
        {
            return obj.GetValue(AutoScrollToEndProperty);
        }

        public static void SetAutoScrollToEnd(AvaloniaObject obj, object value)
        {
            obj.SetValue(AutoScrollToEndProperty, value);
        }

        static ScrollViewerBehavior()
        {
            AutoScrollToEndProperty.Changed.Subscribe(OnAutoScrollChanged);
        }

        /// <summary>
        /// The new value itself is ignored; only the change triggers the scroll. Senders that are
        /// not a ScrollViewer are skipped.
        /// </summary>
        private static void OnAutoScrollChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Sender is ScrollViewer scrollViewer)
            {
                scrollViewer.ScrollToEnd();
            }
        }
    }
}
