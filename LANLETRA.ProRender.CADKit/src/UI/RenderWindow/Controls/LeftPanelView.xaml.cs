/*
 * Code-behind for two side-panel user controls whose child views are declared in their XAML
 * partials. Each panel's Dispose passes disposal on to its child views, and the right panel's
 * Initialize hands the frame buffers to its decals view.
 */
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls {
    public partial class LeftPanelView : UserControl, IDisposable {

        public LeftPanelView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            RenderView.Dispose();
            QualityView.Dispose();
            ResolutionView.Dispose();
            CompletionView.Dispose();
            DebugView.Dispose();
            AnimationView.Dispose();
        }

        /// <summary>
        /// Marking the routed event handled stops it from bubbling to ancestors, which would
        /// otherwise scroll to bring the requesting element into view.
        /// </summary>
        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
            e.Handled = true;
        }
    }

    public partial class RightPanelView : UserControl, IDisposable {

        public RightPanelView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the decals view receives the frame buffers; the other child views get nothing here.
        /// </summary>
        public void Initialize(FrameBuffers frameBuffers) {
            DecalsView.SetFrameBuffers(frameBuffers);
        }

        public void Dispose()
        {
            PostEffectsView.Dispose();
            DecalsView.Dispose();
            LightingView.Dispose();
            FloorView.Dispose();
            EnvironmentView.Dispose();
        }

        /// <summary>
        /// Same suppression as the left panel: handling the event keeps ancestors from scrolling.
        /// </summary>
        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) {
            e.Handled = true;
        }
    }
}
