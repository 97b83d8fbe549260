namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using LANLETRA.ProRender.Framework.Events;

    /// <summary>
    /// Surface laid over the render viewport (the viewport is its Child). Every mouse action on it
    /// is published as a ControlSurfaceEvent, with positions taken relative to the viewport so
    /// that they map onto the rendered frame. A left press and release without a drag also
    /// publishes MouseLeftClick.
    /// </summary>
    public class ControlSurface : Border
    {
        /// <summary>
        /// Movement in device-independent units up to which a press and release still count as a
        /// click.
        /// </summary>
        private const double ClickTolerance = 4.0;

        private readonly IEventAggregator _events;

        private Point _leftDownPosition;
        private bool _leftDown;

        /// <summary>
        /// Element the positions refer to; the Child when none is set.
        /// </summary>
        private UIElement Target => Child ?? this;

        public ControlSurface(IEventAggregator events)
        {
            _events = events;

            // A background is needed for hit testing where the viewport does not cover the surface.
            Background = Brushes.Transparent;
            ClipToBounds = true;
            Focusable = true;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.ChangedButton == MouseButton.Left)
            {
                _leftDown = true;
                _leftDownPosition = e.GetPosition(this);
            }

            // Keyboard focus leaves text fields so their pending edits commit before the click is
            // handled.
            Focus();
            CaptureMouse();

            Publish(ControlSurfaceEvent.EventType.MouseDown, e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            Publish(ControlSurfaceEvent.EventType.MouseUp, e);

            if (e.ChangedButton == MouseButton.Left && _leftDown)
            {
                _leftDown = false;

                if ((e.GetPosition(this) - _leftDownPosition).Length <= ClickTolerance)
                {
                    Publish(ControlSurfaceEvent.EventType.MouseLeftClick, e);
                }
            }

            // Capture is kept while any button is still held.
            if (e.LeftButton == MouseButtonState.Released &&
                e.RightButton == MouseButtonState.Released &&
                e.MiddleButton == MouseButtonState.Released)
            {
                ReleaseMouseCapture();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            Publish(ControlSurfaceEvent.EventType.MouseMove, e);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            Publish(ControlSurfaceEvent.EventType.MouseEnter, e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            Publish(ControlSurfaceEvent.EventType.MouseLeave, e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            Publish(ControlSurfaceEvent.EventType.MouseWheel, e);
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);

            // A capture taken away (e.g. by a dialog) ends the press; no click follows.
            _leftDown = false;
        }

        /// <summary>
        /// The positions are computed from the target's RenderSize, so nothing is published while
        /// the target has no size.
        /// </summary>
        private void Publish(ControlSurfaceEvent.EventType type, MouseEventArgs e)
        {
            if (!HasSize)
            {
                return;
            }

            _events.Publish(new ControlSurfaceEvent(type, this, Target, e));
        }

        private void Publish(ControlSurfaceEvent.EventType type, MouseWheelEventArgs e)
        {
            if (!HasSize)
            {
                return;
            }

            _events.Publish(new ControlSurfaceEvent(type, this, Target, e));
        }

        private bool HasSize => Target.RenderSize.Width > 0 && Target.RenderSize.Height > 0;
    }
}
