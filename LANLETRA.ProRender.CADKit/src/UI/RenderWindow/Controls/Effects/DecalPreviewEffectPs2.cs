/*
 * Wraps the compiled pixel shader DecalPreviewEffectPs2.ps as a WPF shader effect with two brush
 * inputs and six numeric settings. The two brushes go to shader sampler registers 0 and 1, and the
 * six doubles go to constant registers 0 to 5. Setting any of them through its dependency property
 * sends the new value to the shader. The constructor loads the shader and then pushes every
 * current value once, so the defaults reach the shader before anything is set.
 */
using LANLETRA.ProRender.Framework.Utilities;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects
{
    /// <summary>
    /// Implements the members of DecalPreviewEffect with dependency properties registered on this
    /// type, so each setter goes through WPF's property system and its shader callback.
    /// </summary>
    public class DecalPreviewEffectPs2 : DecalPreviewEffect
    {
        public DecalPreviewEffectPs2()
        {
            // The pack URI is resolved relative to this type's assembly, so this path must match
            // where the .ps file is built as a resource, or the shader cannot be loaded.
            PixelShader = new PixelShader()
            {
                UriSource = IoUtilities.GetPackUri(
                    "UI/RenderWindow/Controls/Effects/DecalPreviewEffectPs2.ps",
                    typeof(DecalPreviewEffectPs2))
            };

            // Sampler and constant callbacks run only when a value changes, so without these calls
            // the shader would never receive the defaults, such as Opacity 1.0 or ScaleU 1.0.
            // Every registered property must be listed here.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(MaskProperty);
            UpdateShaderValue(HasMaskProperty);
            UpdateShaderValue(UseMaskAlphaProperty);
            UpdateShaderValue(InvertMaskProperty);
            UpdateShaderValue(OpacityProperty);
            UpdateShaderValue(ScaleUProperty);
            UpdateShaderValue(ScaleVProperty);
        }

        public override Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        public override Brush Mask
        {
            get => (Brush)GetValue(MaskProperty);
            set => SetValue(MaskProperty, value);
        }

        public override double HasMask
        {
            get => (double)GetValue(HasMaskProperty);
            set => SetValue(HasMaskProperty, value);
        }

        public override double UseMaskAlpha
        {
            get => (double)GetValue(UseMaskAlphaProperty);
            set => SetValue(UseMaskAlphaProperty, value);
        }

        public override double InvertMask
        {
            get => (double)GetValue(InvertMaskProperty);
            set => SetValue(InvertMaskProperty, value);
        }

        public override double Opacity
        {
            get => (double)GetValue(OpacityProperty);
            set => SetValue(OpacityProperty, value);
        }

        public override double ScaleU
        {
            get => (double)GetValue(ScaleUProperty);
            set => SetValue(ScaleUProperty, value);
        }

        public override double ScaleV
        {
            get => (double)GetValue(ScaleVProperty);
            set => SetValue(ScaleVProperty, value);
        }

        /// <summary>
        /// Index 0 is the shader's first sampler register; Mask below uses index 1, so the two
        /// indices must stay distinct.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(DecalPreviewEffectPs2), 0);

        public static readonly DependencyProperty MaskProperty =
            RegisterPixelShaderSamplerProperty("Mask", typeof(DecalPreviewEffectPs2), 1);

        /// <summary>
        /// The doubles on constant registers 0 to 2 default to 0.0 and those on registers 3 to 5
        /// default to 1.0. Each index must match the constant the shader reads, and no two
        /// properties may share one.
        /// </summary>
        public static readonly DependencyProperty HasMaskProperty =
            DependencyProperty.Register("HasMask", typeof(double),
                typeof(DecalPreviewEffectPs2), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty UseMaskAlphaProperty =
           DependencyProperty.Register("UseMaskAlpha", typeof(double),
               typeof(DecalPreviewEffectPs2), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty InvertMaskProperty =
            DependencyProperty.Register("InvertMask", typeof(double),
                typeof(DecalPreviewEffectPs2), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double),
                typeof(DecalPreviewEffectPs2), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));

        public static readonly DependencyProperty ScaleUProperty =
            DependencyProperty.Register("ScaleU", typeof(double),
                typeof(DecalPreviewEffectPs2), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(4)));

        public static readonly DependencyProperty ScaleVProperty =
            DependencyProperty.Register("ScaleV", typeof(double),
                typeof(DecalPreviewEffectPs2), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(5)));
    }
}
