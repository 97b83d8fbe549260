/*
 * Declares the inputs a decal preview shader effect takes: color, mask and bump brushes, mask and
 * bump switches, opacity, UV scale, and bump size and strength. It holds no logic, and subclasses
 * override these auto-properties to store the values however they need.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects
{
    public abstract class DecalPreviewEffect : ShaderEffect
    {
        public virtual Brush Input { get; set; }
        public virtual Brush Mask { get; set; }
        public virtual Brush Bump { get; set; }
        /// <summary>
        /// Switch-like values here are typed double rather than bool.
        /// </summary>
        public virtual double HasMask { get; set; }
        public virtual double UseMaskAlpha { get; set; }
        public virtual double InvertMask { get; set; }
        public virtual double Opacity { get; set; }
        public virtual double ScaleU { get; set; }
        public virtual double ScaleV { get; set; }

        public virtual double HasBump { get; set; }
        public virtual double BumpIsNormal { get; set; }
        public virtual double BumpWidth { get; set; }
        public virtual double BumpHeight { get; set; }
        public virtual double BumpScale { get; set; }
    }
}
