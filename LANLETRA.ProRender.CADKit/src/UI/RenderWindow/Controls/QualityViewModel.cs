/*
 * Backs the render window's quality controls by offering fixed lists of mesh and render qualities
 * and mapping a coarse render quality onto the model's maximum ray bounce count and back. Choosing
 * a render quality writes that quality's default bounce count into QualityModel. Model
 * notifications then re-derive the render quality from the bounce count, and a mesh quality change
 * asks the view's window for a scene reload.
 */
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Extensions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    using CADKit.Data.Scene;

    internal class QualityViewModel : ControlViewModel
    {
        private RenderQuality _renderQuality;
        private QualityView _view;

        public IList<MeshQuality> MeshQualities { get; }
        public IList<RenderQuality> RenderQualities { get; }

        public RenderQuality RenderQuality
        {
            get { return _renderQuality; }
            set
            {
                // Only a real change writes to the model, using the quality's numeric value as the
                // index into the default bounce table.
                if (SetProperty(ref _renderQuality, value))
                    Model.MaxRayBounces = QualityData.DefaultMaxRayBounces[(int)_renderQuality.ToUInt()];
            }
        }

        public QualityModel Model { get; private set; }

        public QualityViewModel(QualityView view,
            IDataService data,
            ICommandService commands,
            IEventAggregator events)
            : base(data, commands, events)
        {
            _view = view;

            MeshQualities = new List<MeshQuality>();
            MeshQualities.Add(MeshQuality.Scene);
            MeshQualities.Add(MeshQuality.Low);
            MeshQualities.Add(MeshQuality.Medium);
            MeshQualities.Add(MeshQuality.High);

            RenderQualities = new List<RenderQuality>();
            RenderQualities.Add(RenderQuality.Low);
            RenderQualities.Add(RenderQuality.Medium);
            RenderQualities.Add(RenderQuality.High);

            Model = data.GetModel<QualityModel>();
            Model.PropertyChanged += OnModelPropertyChanged;

            // This derives the initial render quality from the model's current bounce count.
            UpdateRenderQuality();
        }

        public override void Dispose()
        {
            base.Dispose();
            Model.PropertyChanged -= OnModelPropertyChanged;
        }

        public void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A null name is raised when a new scene is attached. It refreshes the derived
                // quality, but the second switch does not match it, so it never requests a reload.
                case null:
                case nameof(Model.MaxRayBounces):
                    UpdateRenderQuality();
                    break;
            }

            switch (e.PropertyName)
            {
                case nameof(Model.MeshQuality):
                    NotifySceneReloadRequired(Window.GetWindow(_view));
                    break;
            }

        }

        private void UpdateRenderQuality()
        {
            var medium = QualityData.DefaultMaxRayBounces[(int)RenderQuality.Medium];
            var high = QualityData.DefaultMaxRayBounces[(int)RenderQuality.High];

            // Below the Medium default gives Low, below the High default gives Medium, and
            // anything else gives High; if those entries were 8 and 16, a count of 10 would give
            // Medium. The field is set directly, bypassing the setter, so a custom bounce count is
            // not overwritten with a default.
            _renderQuality = Model.MaxRayBounces < medium
                ? RenderQuality.Low : Model.MaxRayBounces < high
                ? RenderQuality.Medium : RenderQuality.High;
            NotifyPropertyChanged(nameof(RenderQuality));
        }
    }
}
