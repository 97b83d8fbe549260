/*
 * Abstract WPF Image base for showing renderer output. The constructor subscribes the viewport to
 * the event aggregator and Dispose unsubscribes it, so each viewport must be disposed to stop
 * receiving events. GetViewportRect centres a frame inside the parent element's actual size while
 * keeping the frame's aspect ratio.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Events;
using System.Windows;
using System.Windows.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports
{
	internal abstract class Viewport : Image
	{
		protected RprRenderer Renderer { get; private set; }
		protected IEventAggregator Events { get; private set; }

		protected bool _updateInvoked = false;
		protected bool _disposed = false;

		public int ElementWidth { get { return ParentElement == null ? 0 : (int)ParentElement.ActualWidth; } }
		public int ElementHeight { get { return ParentElement == null ? 0 : (int)ParentElement.ActualHeight; } }

		/// <summary>
		/// This is null when the image is not hosted in a FrameworkElement, and then ElementWidth
		/// and ElementHeight report 0.
		/// </summary>
		private FrameworkElement ParentElement { get { return Parent as FrameworkElement; } }

		public Viewport(RprRenderer renderer, IEventAggregator events)
		{
			Renderer = renderer;
			Events = events;

			Events.Subscribe(this);
		}

		public virtual void Dispose()
		{
			Events.Unsubscribe(this);
			_disposed = true;
		}

		protected void ResetSize()
		{
			Width = double.NaN;
			Height = double.NaN;
		}

		protected Int32Rect GetViewportRect(int frameWidth, int frameHeight)
		{
			int x, y, w, h;

			// Fit to element boundaries
			var aspectWH = (double)frameWidth / (double)frameHeight;
			var elementAspectWH = (double)ElementWidth / (double)ElementHeight;

			// When the element is wider than the frame, the frame fills the height and is centred
			// horizontally. For example, a 1920x1080 frame in a 1000x400 element gives h=400,
			// w=711, x=145 and y=0.
			if (elementAspectWH > aspectWH)
			{
				h = ElementHeight;
				w = (int)(h * aspectWH);
				x = ElementWidth / 2 - w / 2;
				y = 0;
			}
			else
			{
				w = ElementWidth;
				h = (int)(w / aspectWH);
				x = 0;
				y = ElementHeight / 2 - h / 2;
			}

			return new Int32Rect(x, y, w, h);
		}
	}
}
