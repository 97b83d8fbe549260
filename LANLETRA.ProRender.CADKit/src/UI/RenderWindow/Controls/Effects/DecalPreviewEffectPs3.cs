/*
 * WPF shader effect that draws the decal preview with a compiled pixel shader loaded from a pack
 * URI resolved relative to this type. Three brushes feed sampler registers 0 to 2 and eleven
 * doubles feed constant registers 0 to 10. The fourteen properties override members of
 * DecalPreviewEffect and each only wraps GetValue and SetValue on one dependency property. Setting
 * a property makes WPF upload the new value to its register, and the constructor pushes every
 * starting value once so the shader begins from the defaults.
 */
using LANLETRA.ProRender.Framework.Utilities;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects
{
    public class DecalPreviewEffectPs3 : DecalPreviewEffect
    {
        public DecalPreviewEffectPs3()
        {
            // The .ps file is the compiled shader; its sampler and constant register numbers must
            // match those registered below, or values land in the wrong slots.
            PixelShader = new PixelShader()
            {
                UriSource = IoUtilities.GetPackUri(
                    "UI/RenderWindow/Controls/Effects/DecalPreviewEffectPs3.ps",
                    typeof(DecalPreviewEffectPs3))
            };

            // The sampler and constant callbacks run only when a value changes, so without these
            // calls the registers would not receive defaults such as Opacity 1.0 or BumpScale 1.0
            // until a caller set them.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(MaskProperty);
            UpdateShaderValue(BumpProperty);
            UpdateShaderValue(HasMaskProperty);
            UpdateShaderValue(UseMaskAlphaProperty);
            UpdateShaderValue(InvertMaskProperty);
            UpdateShaderValue(OpacityProperty);
            UpdateShaderValue(ScaleUProperty);
            UpdateShaderValue(ScaleVProperty);
            UpdateShaderValue(HasBumpProperty);
            UpdateShaderValue(BumpIsNormalProperty);
            UpdateShaderValue(BumpWidthProperty);
            UpdateShaderValue(BumpHeightProperty);
            UpdateShaderValue(BumpScaleProperty);
        }

        /// <summary>
        /// Each override stores through its dependency property, so assigning Input in code and
        /// binding to it both reach sampler register 0.
        /// </summary>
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

        public override Brush Bump
        {
            get => (Brush)GetValue(BumpProperty);
            set => SetValue(BumpProperty, value);
        }

        /// <summary>
        /// The shader receives these flags as floating-point constants; HasMask, UseMaskAlpha,
        /// InvertMask, HasBump and BumpIsNormal all default to 0.0.
        /// </summary>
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

        public override double HasBump
        {
            get => (double)GetValue(HasBumpProperty);
            set => SetValue(HasBumpProperty, value);
        }

        public override double BumpIsNormal
        {
            get => (double)GetValue(BumpIsNormalProperty);
            set => SetValue(BumpIsNormalProperty, value);
        }

        public override double BumpWidth
        {
            get => (double)GetValue(BumpWidthProperty);
            set => SetValue(BumpWidthProperty, value);
        }

        public override double BumpHeight
        {
            get => (double)GetValue(BumpHeightProperty);
            set => SetValue(BumpHeightProperty, value);
        }

        public override double BumpScale
        {
            get => (double)GetValue(BumpScaleProperty);
            set => SetValue(BumpScaleProperty, value);
        }

        /// <summary>
        /// Sampler indices 0, 1 and 2 are the shader's s0, s1 and s2 inputs, each brush being
        /// sampled as a texture.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(DecalPreviewEffectPs3), 0);

        public static readonly DependencyProperty MaskProperty =
            RegisterPixelShaderSamplerProperty("Mask", typeof(DecalPreviewEffectPs3), 1);

        public static readonly DependencyProperty BumpProperty =
            RegisterPixelShaderSamplerProperty("Bump", typeof(DecalPreviewEffectPs3), 2);

        /// <summary>
        /// The integer passed to PixelShaderConstantCallback is the shader constant register and
        /// the first UIPropertyMetadata argument is the default, so HasMask starts at 0.0 in c0.
        /// </summary>
        public static readonly DependencyProperty HasMaskProperty =
            DependencyProperty.Register("HasMask", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty UseMaskAlphaProperty =
            DependencyProperty.Register("UseMaskAlpha", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty InvertMaskProperty =
            DependencyProperty.Register("InvertMask", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(2)));

        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));

        public static readonly DependencyProperty ScaleUProperty =
            DependencyProperty.Register("ScaleU", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(4)));

        public static readonly DependencyProperty ScaleVProperty =
            DependencyProperty.Register("ScaleV", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(5)));

        public static readonly DependencyProperty HasBumpProperty =
            DependencyProperty.Register("HasBump", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(6)));

        /// <summary>
        /// BumpIsNormal uses register 9 while BumpWidth and BumpHeight below use 7 and 8, so
        /// register numbers do not follow declaration order; a new constant must take a register
        /// the shader reads and no other property here uses.
        /// </summary>
        public static readonly DependencyProperty BumpIsNormalProperty =
            DependencyProperty.Register("BumpIsNormal", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(9)));

        /// <summary>
        /// BumpWidth and BumpHeight start at 762.0 and 580.0 in c7 and c8 until a caller sets them.
        /// </summary>
        public static readonly DependencyProperty BumpWidthProperty =
            DependencyProperty.Register("BumpWidth", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(762.0, PixelShaderConstantCallback(7)));

        public static readonly DependencyProperty BumpHeightProperty =
            DependencyProperty.Register("BumpHeight", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(580.0, PixelShaderConstantCallback(8)));

        /// <summary>
        /// BumpScale takes the last register, c10, with default 1.0.
        /// </summary>
        public static readonly DependencyProperty BumpScaleProperty =
            DependencyProperty.Register("BumpScale", typeof(double),
                typeof(DecalPreviewEffectPs3), new UIPropertyMetadata(1.0, PixelShaderConstantCallback(10)));
    }
}
