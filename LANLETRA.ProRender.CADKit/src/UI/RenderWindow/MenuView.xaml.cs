/*
 * Hosts the render window menu and creates its view model from the shared CadKit services.
 * Initialize passes in the parent window, and Dispose releases the view model.
 */
using System;
using System.Windows.Controls;

using LANLETRA.ProRender.CADKit.Api;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow
{
    public partial class MenuView : Menu
    {
        #region Private properties

        /// <summary>
        /// Throws InvalidCastException if the DataContext has been replaced with something other
        /// than a MenuViewModel.
        /// </summary>
        private MenuViewModel ViewModel
        {
            get
            {
                return (MenuViewModel)DataContext;
            }
        }

        #endregion Private properties

        #region Constructor

        public MenuView()
        {
            // The DataContext is set before InitializeComponent, so XAML bindings resolve against
            // the view model from the start.
            DataContext = new MenuViewModel(CadKit.Renderer, CadKit.FrameBuffer, CadKit.Config, CadKit.Data, CadKit.Commands, CadKit.Events);

            InitializeComponent();
        }

        #endregion Constructor

        #region IDisposable things

        public void Initialize(RenderWindowView window)
        {
            ViewModel.SetParentWindow(window);
        }

        public void Dispose()
        {
            ViewModel.Dispose();
        }

        #endregion IDisposable things
    }
}
