/*
 * Offers a fixed list of common resolutions and keeps the selected entry in step with the
 * resolution model in both directions. Picking a preset pushes its size into the model. A model
 * width, height or all-properties notification looks up the matching preset again, so a size with
 * no preset shows no selection. The handler is attached in the constructor and detached in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    class ResolutionViewModel : ControlViewModel
    {
        public class ResolutionPreset
        {
            public uint Width { get; }
            public uint Height { get; }

            public string Name
            {
                get { return $"{Width}x{Height} {AspectRatio}"; }
            }

            public string AspectRatio
            {
                get
                {
                    var divisor = Math.Min(Width, Height);
                    // Counts down from the smaller side, so the first common divisor found is the
                    // greatest.
                    for (; divisor >= 1; --divisor)
                        if (Width % divisor == 0 && Height % divisor == 0)
                            break;
                    // For 1920 by 1080 the loop stops at 120, giving "(16:9)"; 2560 by 1600 stops
                    // at 320, giving "(8:5)".
                    return $"({Width / divisor}:{Height / divisor})";
                }
            }

            public ResolutionPreset(uint width, uint height)
            {
                Width = width;
                Height = height;
            }
        }

        public IList<ResolutionPreset> Presets { get; } = new List<ResolutionPreset>
        {
            new ResolutionPreset(640, 360),
            new ResolutionPreset(640, 480),
            new ResolutionPreset(720, 540),
            new ResolutionPreset(800, 600),
            new ResolutionPreset(1024, 768),
            new ResolutionPreset(1280, 720),
            new ResolutionPreset(1280, 1024),
            new ResolutionPreset(1920, 1080),
            new ResolutionPreset(1920, 1200),
            new ResolutionPreset(2048, 1152),
            new ResolutionPreset(2048, 1536),
            new ResolutionPreset(2560, 1440),
            new ResolutionPreset(2560, 1600),
            new ResolutionPreset(3840, 2160),
            new ResolutionPreset(3840, 2400),
            new ResolutionPreset(5120, 2880),
            new ResolutionPreset(5120, 3200)
        };

        private ResolutionPreset _selectedPreset;

        public ResolutionPreset SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // Only a new, non-null preset resizes the model; clearing the selection leaves the
                // model's size unchanged.
                if (SetProperty(ref _selectedPreset, value) && _selectedPreset != null)
                    Model.SetResolution(_selectedPreset.Width, _selectedPreset.Height);
            }
        }

        public ResolutionModel Model { get; private set; }

        public ResolutionViewModel(IDataService data, ICommandService commands, IEventAggregator events) :
            base(data, commands, events)
        {
            Model = data.GetModel<ResolutionModel>();
            Model.PropertyChanged += OnModelPropertyChanged;

            // Selects the preset matching the model's size when the view model is created.
            UpdateSelectedPreset();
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
                // A null name comes from SetSceneData replacing the whole resolution.
                case null:
                case "Width":
                case "Height":
                    UpdateSelectedPreset();
                    break;
            }
        }

        private void UpdateSelectedPreset()
        {
            // Writes the backing field directly instead of going through the setter, so syncing
            // from the model never calls SetResolution back. It yields null when no preset
            // matches, such as 1000 by 562.
            _selectedPreset = Presets.FirstOrDefault(p => p.Width == Model.Width && p.Height == Model.Height);
            NotifyPropertyChanged(nameof(SelectedPreset));
        }
    }
}
