/*
 * Supplies the floor panel's view model, which adds the FloorModel taken from the data service to
 * the shared ControlViewModel behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    internal class FloorViewModel : ControlViewModel
    {
        public FloorModel Model { get; private set; }

        public FloorViewModel(
            Data.IDataService data, 
            Commands.ICommandService commands,
            IEventAggregator events) 
            : base(data, commands, events)
        {
            Model = data.GetModel<FloorModel>();
        }
    }
}
