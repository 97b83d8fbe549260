/*
 * Captures a mouse event on a control surface together with the pointer position mapped back
 * through the element's render transform, so coordinates refer to the untransformed element. The
 * extra constructors attach mouse or wheel arguments. Button flags are read from those arguments
 * and modifier flags from the keyboard.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    public class ControlSurfaceEvent
    {
        public enum EventType
        {
            MouseDown,
            MouseUp,
            MouseMove,
            MouseEnter,
            MouseLeave,
            MouseLeftClick,
            MouseWheel
        }

        public EventType Type { get; }
        public ControlSurface Source { get; }
        public MouseEventArgs Mouse { get; }
        public MouseWheelEventArgs Wheel { get; }
        public Point MousePosition { get; }
        public Point MousePositionNormalized { get; }
        public int WheelDelta { get; }
        /// <summary>
        /// Without mouse arguments, as with wheel events, every button reads as not pressed.
        /// </summary>
        public bool LeftButtonPressed { get { return Mouse == null ? false : Mouse.LeftButton == MouseButtonState.Pressed; } }
        public bool RightButtonPressed { get { return Mouse == null ? false : Mouse.RightButton == MouseButtonState.Pressed; } }
        public bool MiddleButtonPressed { get { return Mouse == null ? false : Mouse.MiddleButton == MouseButtonState.Pressed; } }
        /// <summary>
        /// Modifiers come from the keyboard state at the time the property is read, not at the time
        /// the event was created.
        /// </summary>
        public bool AltModifier { get { return (Keyboard.Modifiers & ModifierKeys.Alt) > 0; } }
        public bool ControlModifier { get { return (Keyboard.Modifiers & ModifierKeys.Control) > 0; } }
        public bool ShiftModifier { get { return (Keyboard.Modifiers & ModifierKeys.Shift) > 0; } }

        public ControlSurfaceEvent(EventType type, ControlSurface source, UIElement element)
        {
            Type = type;
            Source = source;

            Point position = System.Windows.Input.Mouse.GetPosition(element);
            Size size = element.RenderSize;
            Point origin = element.RenderTransformOrigin;
            // Shifts to the transform origin, applies the inverse render transform and shifts
            // back. Example: a 200 by 100 element with origin (0.5, 0.5) and a scale of 2 maps a
            // pointer at (150, 50) to (50, 0), then (25, 0), then (125, 50).
            position = new Point(position.X - size.Width * origin.X, position.Y - size.Height * origin.Y);
            position = element.RenderTransform.Inverse.Transform(position);
            position = new Point(position.X + size.Width * origin.X, position.Y + size.Height * origin.Y);
            MousePosition = position;
            // Divides by the render size, so the example gives (0.625, 0.5); points inside the
            // element fall between 0 and 1 on both axes.
            MousePositionNormalized = new Point((position.X) / element.RenderSize.Width, (position.Y) / element.RenderSize.Height);
        }

        public ControlSurfaceEvent(EventType type, ControlSurface source, UIElement element, MouseEventArgs args) : this(type, source, element)
        {
            Mouse = args;
        }

        public ControlSurfaceEvent(EventType type, ControlSurface source, UIElement element, MouseWheelEventArgs args) : this(type, source, element)
        {
            Wheel = args;
            WheelDelta = args.Delta;
        }
    }
}
