/*
 * Code-behind for a WPF panel that edits decals. The constructor builds the view model and a
 * CommandBatcher from the shared CadKit services. Frame buffers, hiding, the Delete key and
 * pointer hover over the target list are passed on to the view model. Dispose releases the batcher
 * first, then the view model.
 */
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// DecalsView.xaml 的交互逻辑
    /// </summary>
    public partial class DecalsView : UserControl, IDisposable
    {
        /// <summary>
        /// Casts DataContext on each access, so it throws if DataContext is later replaced by an
        /// object of another type.
        /// </summary>
        private DecalsViewModel ViewModel => (DecalsViewModel)DataContext;
        private CommandBatcher CommandBatcher { get; set; }

        public DecalsView()
        {
            // DataContext is set before InitializeComponent so that XAML bindings resolve against
            // this view model as soon as they load.
            DataContext = new DecalsViewModel(this, CadKit.Renderer, CadKit.Data, CadKit.Commands, CadKit.Events);
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);
            InitializeComponent();
        }

        public void SetFrameBuffers(FrameBuffers frameBuffers)
        {
            ViewModel.Initialize(frameBuffers);
        }

        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to hidden is forwarded; becoming visible does nothing here.
            if (!IsVisible)
                ViewModel.Hidden();
        }

        private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops ancestor scroll viewers from scrolling to an
            // element that takes focus.
            e.Handled = true;
        }

        private void OnTargetObjectsKeyDown(object sender, KeyEventArgs e)
        {
            // With no decal selected, every key is ignored.
            if (ViewModel.SelectedDecal == null)
                return;

            if (e.Key == Key.Delete)
            {
                ViewModel.SelectedDecal.RemoveSelectedTargetObject();
            }
        }

        private void OnTargetListMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ListBoxEx targetList = sender as ListBoxEx;

            DependencyObject depObj = VisualTreeHelper.HitTest(targetList, Mouse.GetPosition(targetList)).VisualHit;

            // Walks up from the visual under the pointer to its enclosing ListBoxItem; if there is
            // none, depObj ends as null.
            for (; depObj != null; depObj = VisualTreeHelper.GetParent(depObj))
            {
                if (depObj is ListBoxItem) break;
            }

            DecalViewModel.TargetObject targetObject = null;

            if (depObj != null)
            {
                targetObject = ((ListBoxItem)depObj).DataContext as DecalViewModel.TargetObject;
            }

            // A null target, when the pointer is over no item, clears the hover state, as on mouse
            // leave.
            ViewModel.MouseOverTargetObject(targetObject);
        }

        private void OnTargetListMouseLeave(object sender, MouseEventArgs e)
        {
            ViewModel.MouseOverTargetObject(null);
        }
    }
}
