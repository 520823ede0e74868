/*
 * Adds keyboard shortcuts to a ListBox through an attached boolean property. Setting it true adds
 * a tunneling key-down handler, and setting it false removes that handler. The static constructor
 * sets up this wiring. The handler turns Ctrl+A into selecting every item when multi-select is on,
 * and Ctrl+C into copying each selected item's Message text, one per line, to the top-level
 * clipboard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace Keysight.SmartInstaller.Behaviors
{
    public static class ListBoxBehavior
    {
        /// <summary>
        /// Defaults to false. It can be set on any Control, but only ListBox reacts to changes
        /// below, so on other controls it does nothing.
        /// </summary>
        public static readonly AttachedProperty<bool> EnableListBoxKeyShortcutsProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>("EnableListBoxKeyShortcuts", typeof(ListBoxBehavior), false);

        public static void SetEnableListBoxKeyShortcuts(AvaloniaObject element, bool value) =>
            element.SetValue(EnableListBoxKeyShortcutsProperty, value);
        public static bool GetEnableListBoxKeyShortcuts(AvaloniaObject element) =>
            element.GetValue(EnableListBoxKeyShortcutsProperty);

        static ListBoxBehavior()
        {
            EnableListBoxKeyShortcutsProperty.Changed.AddClassHandler<ListBox>((listBox, e) =>
            {
                if ((bool)e.NewValue!)
                {
                    // Tunnel routing runs this handler before the ListBox's own key handling, so
                    // marking the event handled stops it there.
                    listBox.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
                }
                else
                {
                    listBox.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
                }
            });
        }

        private static async void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not ListBox listBox) return;

            // HasFlag only checks that Control is held, so Ctrl+Shift+A also matches.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.A)
            {
                // In other selection modes the event is left unhandled and passes on.
                if (listBox.SelectionMode == SelectionMode.Multiple)
                {
                    listBox.SelectedItems.Clear();
                    foreach (var item in listBox.Items)
                    {
                        listBox.SelectedItems.Add(item);
                    }
                    e.Handled = true;
                }
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.C)
            {
                if (listBox.SelectedItems.Count > 0)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var item in listBox.SelectedItems)
                    {
                        // Reflection reads a property named Message. An item without it, or with a
                        // null value, adds an empty line, so three selected items always give
                        // three lines.
                        var message = item?.GetType().GetProperty("Message")?.GetValue(item)?.ToString() ?? string.Empty;
                        sb.AppendLine(message);
                    }
                    
                    var clipboard = TopLevel.GetTopLevel(listBox)?.Clipboard;
                    if (clipboard != null)
                    {
                        // This is set before the await because event routing continues as soon as
                        // the async handler yields.
                        e.Handled = true;
                        await clipboard.SetTextAsync(sb.ToString());
                    }
                }
            }
        }
    }
}
