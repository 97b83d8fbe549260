/*
 * Keeps the scene's output width, height and aspect-ratio lock, reading and writing them straight
 * through the shared scene data's resolution record. Alongside it, two float fields hold the last
 * width and height, and their quotient is the ratio a locked edit keeps. A locked edit of one side
 * computes the other from that ratio and writes both through SetResolution. Loading new scene data
 * resynchronises the floats, and only when the resolution really differs does it raise a change
 * notification for every property and publish a copy of the record as an event.
 */
using System;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class ResolutionModel : SceneDataModel
    {
        #region Fields

        /// <summary>
        /// Unrounded counterparts of the stored sizes; keeping the fractional part stops truncation
        /// from slowly shifting the locked ratio.
        /// </summary>
        private float _width;
        private float _height;

        #endregion

        #region Properties

        public uint Width
        {
            get => Data.Width;
            set
            {
                if (AspectRatioLock)
                {
                    // With a cached 1920 by 1080, setting 1280 gives 1280 / 1.777... = 720.
                    var height = (float)value / AspectRatio;
                    SetResolution(value, (uint)height);
                    // Replaces the truncated height that SetResolution just cached, so 1000 at
                    // 16:9 stores 562 but keeps 562.5 for later ratio maths.
                    _height = height;
                }
                else
                {
                    SetProperty(ref Data.Width, value);
                    _width = value;
                }
            }
        }

        public uint Height
        {
            get => Data.Height;
            set
            {
                if (AspectRatioLock)
                {
                    var width = (float)value * AspectRatio;
                    SetResolution((uint)width, value);
                    _width = width;
                }
                else
                {
                    SetProperty(ref Data.Height, value);
                    _height = value;
                }
            }
        }

        public bool AspectRatioLock
        {
            get => Data.AspectRatioLock;
            set => SetProperty(ref Data.AspectRatioLock, value);
        }

        private ResolutionData Data
        {
            get => SceneData.Resolution;
            set => SceneData.Resolution = value;
        }

        /// <summary>
        /// Derived from the cached floats rather than the stored integers, so repeated locked edits
        /// keep the first ratio.
        /// </summary>
        private float AspectRatio => _width / _height;

        #endregion

        #region Constructor

        public ResolutionModel(ICommandService commands, IScriptEngine scripting, IEventAggregator events) :
            base("Resolution", commands, scripting, events, true)
        { }

        #endregion

        #region Methods

        public void SetResolution(uint width, uint height)
        {
            // Width and Height are read before the writes, so the batch opens with the old size
            // and closes with the new one.
            BeginBatchUpdate(nameof(SetResolution), Width, Height);
            Data.Width = width;
            Data.Height = height;
            _width = Data.Width;
            _height = Data.Height;
            EndBatchUpdate(nameof(SetResolution), width, height);
        }

        public override void SetSceneData(SceneData sceneData)
        {
            // Evaluated before the base call replaces SceneData, since afterwards Data would
            // already point at the incoming record.
            var changed = SceneData == null || !Data.Equals(sceneData.Resolution);
            base.SetSceneData(sceneData);
            // Runs even when nothing changed, so the cached floats always match the newly attached
            // record.
            InitializeFromData();
            if (!changed) return;
            // A null property name marks every property as changed; the view model treats this
            // like a width or height change.
            NotifyPropertyChanged(null);
            Changed();
        }

        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new ResolutionDataChanged(Data.Copy()));
        }

        private void InitializeFromData()
        {
            _width = Data.Width;
            _height = Data.Height;
        }

        #endregion
    }
}
