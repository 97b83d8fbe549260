using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports;
using LANLETRA.ProRender.CADKit.UI.Utilities;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow
{
    /// <summary>
    /// The render window: menu, settings panels on both sides and the render viewport with the
    /// control surface over it. CadKit must be set up (renderer initialized) before it is created;
    /// Initialize hands it the frame buffers. Closing it disposes every panel and publishes
    /// RenderWindowClosed; a CloseRenderWindow message closes it.
    /// </summary>
    public partial class RenderWindowView : Window,
        IEventHandler<CloseRenderWindow>,
        IEventHandler<DecalSelectionStateChanged>,
        IEventHandler<RenderComplete>
    {
        private readonly Viewport _viewport;
        private readonly ControlSurface _controlSurface;

        public RenderWindowView()
        {
            InitializeComponent();

            Icon = UiUtilities.ImageFromBitmap(Properties.Resources.ProRenderIcon);

            // The GL viewport draws the highlight and axis layers over the frame; when the
            // renderer runs on the CPU the frame is copied into the image as it is.
            _viewport = CadKit.Renderer.IsUsingCpu
                ? (Viewport)new RprViewport(CadKit.Renderer, CadKit.Events)
                : new GLViewport(CadKit.Renderer, CadKit.Events);

            _controlSurface = new ControlSurface(CadKit.Events) { Child = _viewport };
            ViewportContainer.Child = _controlSurface;

            MenuView.Initialize(this);

            // Undo and redo for the Edit menu and CTRL+Z / CTRL+Y.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,
                (s, e) => CadKit.Commands.Undo(),
                (s, e) => e.CanExecute = CadKit.Commands.CanUndo));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo,
                (s, e) => CadKit.Commands.Redo(),
                (s, e) => e.CanExecute = CadKit.Commands.CanRedo));

            CadKit.Events.Subscribe(this);
        }

        /// <summary>
        /// Hands the frame buffers to the panels that read them (decal picking).
        /// </summary>
        public void Initialize(FrameBuffers frameBuffers)
        {
            RightPanelView.Initialize(frameBuffers);
        }

        /// <summary>
        /// Sizes the window so that the viewport area matches the render resolution; the menu and
        /// panels keep their sizes. With <paramref name="fitToWorkingArea"/> the size is scaled
        /// down, keeping the aspect ratio, until the window fits the screen's working area; without
        /// <paramref name="keepPosition"/> the window is then centred on that screen.
        /// </summary>
        public void ResizeToViewport(bool keepPosition, bool fitToWorkingArea)
        {
            var resolution = CadKit.Data.SceneData.Resolution;

            if (WindowState != WindowState.Normal)
            {
                WindowState = WindowState.Normal;
            }

            UpdateLayout();

            // Everything around the viewport keeps its size.
            double chromeWidth = ActualWidth - ViewportContainer.ActualWidth;
            double chromeHeight = ActualHeight - ViewportContainer.ActualHeight;

            // The resolution is in pixels, the window in device-independent units.
            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            double width = resolution.Width * fromDevice.M11;
            double height = resolution.Height * fromDevice.M22;

            var workingArea = WpfScreen.GetScreenFrom(this).WorkingArea;

            if (fitToWorkingArea && width > 0 && height > 0)
            {
                double scale = Math.Min(
                    (workingArea.Width - chromeWidth) / width,
                    (workingArea.Height - chromeHeight) / height);

                if (scale > 0 && scale < 1)
                {
                    width *= scale;
                    height *= scale;
                }
            }

            Width = width + chromeWidth;
            Height = height + chromeHeight;

            if (!keepPosition)
            {
                UpdateLayout();
                UiUtilities.CenterWindow(this, workingArea);
            }
        }

        public void Handle(CloseRenderWindow message)
        {
            // Deferred, so the command that asked for it finishes before the panels go away.
            Dispatcher.InvokeAsync(Close);
        }

        public void Handle(DecalSelectionStateChanged message)
        {
            // Picking on the viewport shows a cross-hair.
            _controlSurface.Cursor = message.Selecting ? Cursors.Cross : null;
        }

        /// <summary>
        /// Tells the user that the render is complete when the Completion panel asks for it.
        /// </summary>
        public void Handle(RenderComplete message)
        {
            if (GlobalData.LoadFromRegistry().NotifyOnRenderCompletion)
            {
                var text = $"Render complete: {CadKit.Renderer.Iteration} iterations";
                Dispatcher.InvokeAsync(() => MessageBox.Show(this, text, Title));
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            CadKit.Events.Unsubscribe(this);

            MenuView.Dispose();
            LeftPanelView.Dispose();
            RightPanelView.Dispose();
            _viewport.Dispose();

            CadKit.Events.Publish(new RenderWindowClosed());
        }
    }
}
