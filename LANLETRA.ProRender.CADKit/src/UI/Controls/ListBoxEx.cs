namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// List box for lists that sit inside a scrolled panel: the mouse wheel scrolls the panel
    /// instead of being swallowed by the list's own ScrollViewer, and the selected item is kept in
    /// view.
    /// </summary>
    internal class ListBoxEx : ListBox
    {
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            base.OnPreviewMouseWheel(e);

            if (e.Handled)
            {
                return;
            }

            // The wheel event is re-raised on the parent, so an enclosing ScrollViewer receives it.
            e.Handled = true;
            var parent = Parent as UIElement ?? System.Windows.Media.VisualTreeHelper.GetParent(this) as UIElement;
            parent?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = this
            });
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            if (SelectedItem != null)
            {
                ScrollIntoView(SelectedItem);
            }
        }
    }
}
