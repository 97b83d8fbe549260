using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LANLETRA.ProRender.CADKit.UI.Utilities
{
    /// <summary>
    /// The screen a WPF window is on, with its areas given in device-independent units so they can
    /// be compared with the window's Left, Top, Width and Height.
    /// </summary>
    public class WpfScreen
    {
        private readonly System.Windows.Forms.Screen _screen;
        private readonly Matrix _fromDevice;

        /// <summary>
        /// A window without a handle yet (not shown) is placed on the primary screen.
        /// </summary>
        public static WpfScreen GetScreenFrom(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            var screen = handle == System.IntPtr.Zero
                ? System.Windows.Forms.Screen.PrimaryScreen
                : System.Windows.Forms.Screen.FromHandle(handle);

            // Without a presentation source (window not shown) pixels are taken as 1:1.
            var source = PresentationSource.FromVisual(window);
            var fromDevice = source?.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice : Matrix.Identity;

            return new WpfScreen(screen, fromDevice);
        }

        private WpfScreen(System.Windows.Forms.Screen screen, Matrix fromDevice)
        {
            _screen = screen;
            _fromDevice = fromDevice;
        }

        public Rect WorkingArea => ToDeviceIndependent(_screen.WorkingArea);

        private Rect ToDeviceIndependent(System.Drawing.Rectangle value)
        {
            var topLeft = _fromDevice.Transform(new Point(value.Left, value.Top));
            var bottomRight = _fromDevice.Transform(new Point(value.Right, value.Bottom));
            return new Rect(topLeft, bottomRight);
        }
    }
}
