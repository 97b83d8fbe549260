/*
 * Holds mutable toon-shading settings that can be built from values, copied into a new instance,
 * overwritten in place with Set, and compared field by field through Equals.
 */
using Bunkspeed.Common.Base.Types;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class ToonData: IEquatable<ToonData>
    {
        public bool Enabled { get; set; }
        public Color3F EdgeColor { get; set; }
        public int Ramp { get; set; }
        /// <summary>
        /// This initializer runs before the parameterless constructor body, so a default instance
        /// ends up disabled, with a white color, black edge, ramp 0 and one render layer.
        /// </summary>
        public Color3F Color { get; set; } = Color3F.White;
        public int RenderLayers { get; set; }

        public ToonData()
        {
            Enabled = false;
            EdgeColor = Color3F.Black;
            Ramp = 0;
            RenderLayers = 1;
        }

        /// <summary>
        /// Dereferences other, so passing null throws NullReferenceException.
        /// </summary>
        public ToonData(ToonData other) : this(other.Enabled, other.EdgeColor, other.Ramp, other.Color, other.RenderLayers)
        {
        }

        public ToonData(bool enabled, Color3F edgeColor, int ramp, Color3F color, int renderLayers)
        {
            Enabled = enabled;
            EdgeColor = edgeColor;
            Ramp = ramp;
            Color = color;
            RenderLayers = renderLayers;
        }

        /// <summary>
        /// Copies into this existing instance, so every reference to it sees the new values.
        /// </summary>
        public void Set(ToonData other)
        {
            Enabled = other.Enabled;
            EdgeColor = other.EdgeColor;
            Ramp = other.Ramp;
            Color = other.Color;
            RenderLayers = other.RenderLayers;
        }

        public bool Equals(ToonData other)
        {
            return other != null && Enabled == other.Enabled && EdgeColor == other.EdgeColor && Ramp == other.Ramp && Color == other.Color && RenderLayers == other.RenderLayers;
        }
    }
}
