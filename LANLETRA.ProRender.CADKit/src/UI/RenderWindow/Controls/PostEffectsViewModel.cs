/*
 * Binds the post-processing panel to the live post effects data: every property reads a field of
 * SceneData.PostProcess and writes it in place by reference. A setter that reports a change calls
 * PostEffectsChanged, which stores a snapshot in _published before publishing. The
 * SceneDataChanged handler compares the live data with that snapshot to tell whether the data now
 * differs from what the panel last published or showed. The constructor takes the first snapshot,
 * so a snapshot exists before any handler or setter runs.
 */
using System.Collections.Generic;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Edits SceneData.PostProcess in place. Every change is sent to the renderer as
    /// PostEffectsDataChanged (a copy) and reported as DataModelChanged so the scene data is
    /// stored; a scene data swap that brings other post effects refreshes the panel (the data
    /// service sends them to the renderer).
    /// </summary>
    internal class PostEffectsViewModel : ControlViewModel, IEventHandler<SceneDataChanged>
    {
        /// <summary>
        /// Kept as a separate copy because the setters change the live object in place, so a
        /// reference to the live object would always compare equal to itself.
        /// </summary>
        private PostEffectsData _published;

        /// <summary>
        /// Fixed choices for the view to bind to, in this order.
        /// </summary>
        public IList<ColorSpace> ColorSpaces { get; } = new List<ColorSpace>
        {
            ColorSpace.SRgb, ColorSpace.AdobeRgb, ColorSpace.Rec2020, ColorSpace.DciP3
        };

        public IList<ToneMappingType> ToneMappingTypes { get; } = new List<ToneMappingType>
        {
            ToneMappingType.None, ToneMappingType.Reinhard, ToneMappingType.Photolinear, ToneMappingType.Simple
        };

        public bool WhiteBalanceEnabled
        {
            get { return PostEffects.WhiteBalance.Enabled; }
            // SetProperty takes the field by ref, so the edit lands directly in the scene data.
            // The data members written this way must stay fields, since ref cannot take a
            // property.
            set { if (SetProperty(ref PostEffects.WhiteBalance.Enabled, value)) PostEffectsChanged(); }
        }

        public ColorSpace ColorSpace
        {
            get { return PostEffects.WhiteBalance.ColorSpace; }
            set { if (SetProperty(ref PostEffects.WhiteBalance.ColorSpace, value)) PostEffectsChanged(); }
        }

        public double ColorTemperature
        {
            get { return PostEffects.WhiteBalance.ColorTemperature; }
            set { if (SetProperty(ref PostEffects.WhiteBalance.ColorTemperature, value)) PostEffectsChanged(); }
        }

        public double DisplayGamma
        {
            get { return PostEffects.GammaCorrection.DisplayGamma; }
            set { if (SetProperty(ref PostEffects.GammaCorrection.DisplayGamma, value)) PostEffectsChanged(); }
        }

        public ToneMappingType ToneMappingType
        {
            get { return PostEffects.ToneMapping.Type; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Type, value)) PostEffectsChanged(); }
        }

        /// <summary>
        /// The settings of every tone mapping type are kept whichever ToneMappingType is selected;
        /// switching the type leaves the others untouched.
        /// </summary>
        public double ReinhardBurn
        {
            get { return PostEffects.ToneMapping.Reinhard.Burn; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Reinhard.Burn, value)) PostEffectsChanged(); }
        }

        public double ReinhardPreScale
        {
            get { return PostEffects.ToneMapping.Reinhard.PreScale; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Reinhard.PreScale, value)) PostEffectsChanged(); }
        }

        public double ReinhardPostScale
        {
            get { return PostEffects.ToneMapping.Reinhard.PostScale; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Reinhard.PostScale, value)) PostEffectsChanged(); }
        }

        public double PhotolinearSensitivity
        {
            get { return PostEffects.ToneMapping.Photolinear.Sensitivity; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Photolinear.Sensitivity, value)) PostEffectsChanged(); }
        }

        public double PhotolinearExposure
        {
            get { return PostEffects.ToneMapping.Photolinear.Exposure; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Photolinear.Exposure, value)) PostEffectsChanged(); }
        }

        public double PhotolinearFStop
        {
            get { return PostEffects.ToneMapping.Photolinear.FStop; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Photolinear.FStop, value)) PostEffectsChanged(); }
        }

        public double SimpleExposure
        {
            get { return PostEffects.ToneMapping.Simple.Exposure; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Simple.Exposure, value)) PostEffectsChanged(); }
        }

        public double SimpleContrast
        {
            get { return PostEffects.ToneMapping.Simple.Contrast; }
            set { if (SetProperty(ref PostEffects.ToneMapping.Simple.Contrast, value)) PostEffectsChanged(); }
        }

        public bool BloomEnabled
        {
            get { return PostEffects.Bloom.Enabled; }
            set { if (SetProperty(ref PostEffects.Bloom.Enabled, value)) PostEffectsChanged(); }
        }

        public double BloomRadius
        {
            get { return PostEffects.Bloom.Radius; }
            set { if (SetProperty(ref PostEffects.Bloom.Radius, value)) PostEffectsChanged(); }
        }

        public double BloomThreshold
        {
            get { return PostEffects.Bloom.Threshold; }
            set { if (SetProperty(ref PostEffects.Bloom.Threshold, value)) PostEffectsChanged(); }
        }

        public double BloomWeight
        {
            get { return PostEffects.Bloom.Weight; }
            set { if (SetProperty(ref PostEffects.Bloom.Weight, value)) PostEffectsChanged(); }
        }

        /// <summary>
        /// Read from SceneData on every access, so after a scene data swap the getters follow the
        /// new object without rebinding.
        /// </summary>
        private PostEffectsData PostEffects => SceneData.PostProcess;

        public PostEffectsViewModel(IDataService data, ICommandService commands, IEventAggregator events)
            : base(data, commands, events)
        {
            // Starts from the data the panel first shows, so a SceneDataChanged that brings the
            // same post effects does nothing.
            _published = PostEffects.Copy();
        }

        /// <summary>
        /// PostEffects.Equals must compare by value: _published is always a separate copy, so
        /// reference equality would refresh the panel on every scene data change.
        /// </summary>
        public void Handle(SceneDataChanged message)
        {
            // The panel's own edits were already published; post effects that arrived with other
            // scene data (import, deleted scene data) reach the renderer from the data service, and
            // the panel only shows them.
            if (PostEffects.Equals(_published))
            {
                // Equal data means nothing shown has changed, for example a scene data change
                // caused by this panel's own edit.
                return;
            }

            // The new values become the snapshot before the refresh, so the next change is
            // compared with what the panel now shows.
            _published = PostEffects.Copy();
            // Null stands for every property, so each bound control rereads its value from the new
            // data.
            NotifyPropertyChanged(null);
        }

        /// <summary>
        /// Runs after each real change made through a setter; every call takes two copies of the
        /// data, one for the snapshot and one for the message.
        /// </summary>
        private void PostEffectsChanged()
        {
            // The snapshot is taken before publishing, so a SceneDataChanged raised while these
            // messages are handled finds equal data and does not refresh the panel mid-edit.
            _published = PostEffects.Copy();
            // Sent as its own copy, so later in-place edits to PostProcess cannot change the data
            // already handed to the message's receivers.
            Events.Publish(new PostEffectsDataChanged(PostEffects.Copy()));
            Events.Publish(new DataModelChanged());
        }
    }
}
