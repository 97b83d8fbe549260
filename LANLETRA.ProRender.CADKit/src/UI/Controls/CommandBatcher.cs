/*
 * Groups the many value changes made while dragging a Slider or NumericUpDown into one merged
 * command batch. When the wrapped control loads, its content is searched for those controls. A
 * left mouse press on one of them begins a merged batch and losing mouse capture ends it, so begin
 * and end calls stay paired through the capture the drag holds. Dispose detaches every handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.UI.Utilities;

namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    /// <summary>
    /// Wraps supported UI controls discovered in the specified control.
    /// </summary>
    public class CommandBatcher : IDisposable
    {
        private ContentControl _control;
        private ICommandService _commands;
        private List<UIElement> _elements;
        private bool _loaded;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandBatcher" /> class.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="commands">The commands.</param>
        public CommandBatcher(ContentControl control, ICommandService commands)
        {
            _control = control;
            _commands = commands;
            _control.Loaded += OnLoaded;
        }

        /// <summary>
        /// Dispose time!
        /// </summary>
        public virtual void Dispose()
        {
            _control.Loaded -= OnLoaded;

            UnregisterElements();

            _loaded = false;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-attached to the visual tree; without
            // this guard the handlers would be added twice.
            if (_loaded)
            {
                return;
            }

            _elements = new List<UIElement>();
            // Only elements present under Content at first load are wrapped; controls added later
            // get no batching.
            _elements.AddRange(UiUtilities.FindChildren<Slider>((DependencyObject)_control.Content));
            _elements.AddRange(UiUtilities.FindChildren<NumericUpDown>((DependencyObject)_control.Content));

            RegisterElements();

            _loaded = true;
        }

        private void RegisterElements()
        {
            if (_elements == null)
            {
                return;
            }

            foreach (var element in _elements)
            {
                // The Preview (tunnelling) event is used so the batch opens before the control
                // itself handles the press.
                element.PreviewMouseLeftButtonDown += OnElementMouseDown;
                element.LostMouseCapture += OnElementLostMouseCapture;
            }
        }

        private void UnregisterElements()
        {
            if (_elements == null)
            {
                return;
            }

            foreach (var element in _elements)
            {
                element.PreviewMouseLeftButtonDown -= OnElementMouseDown;
                element.LostMouseCapture -= OnElementLostMouseCapture;
            }
        }

        private void OnElementMouseDown(object sender, RoutedEventArgs e)
        {
            _commands.BeginMergedBatch();
        }

        private void OnElementLostMouseCapture(object sender, RoutedEventArgs e)
        {
            _commands.EndBatch();
        }
    }
}
