/*
 * Gives the lighting panel the LightingModel shared through the data service, so the view can bind
 * directly to the environment and emissive multipliers.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    class LightingViewModel : ControlViewModel
    {
        public LightingModel Model { get; private set; }

        public LightingViewModel(IDataService data, ICommandService commands, IEventAggregator events)
            : base(data, commands, events)
        {
            Model = data.GetModel<LightingModel>();
        }
    }
}
