/*
 * Drives a compiled pixel shader that previews the environment image. The brush in Input is
 * sampled from register s0, and three float constants go to registers c0 to c2: the multiplier,
 * the rotation and an on/off flag. EnvironmentViewModel.Initialize creates one instance from the
 * current lighting multiplier, rotation and override flag and attaches it to the environment
 * preview image. Rotation is exposed in degrees but stored as a fraction of a full turn.
 */
using System.Windows;
using System.Windows.Media.Effects;
using LANLETRA.ProRender.Framework.Utilities;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects
{
    public class EnvironmentPreviewEffect : ShaderEffect
    {
        /// <summary>
        /// The sampler at register 0 is the texture the shader reads; WPF supplies the element's
        /// rendered content through this brush.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            RegisterPixelShaderSamplerProperty("Input", typeof(EnvironmentPreviewEffect), 0);

        /// <summary>
        /// Defaults to 0 until a value is assigned, as Initialize does from
        /// LightingModel.EnvironmentMultiplier.
        /// </summary>
        public static readonly DependencyProperty MultiplierProperty =
            DependencyProperty.Register("Multiplier", typeof(float), typeof(EnvironmentPreviewEffect),
                new UIPropertyMetadata(0f, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty RotationProperty =
            DependencyProperty.Register("Rotation", typeof(float), typeof(EnvironmentPreviewEffect),
                new UIPropertyMetadata(0f, PixelShaderConstantCallback(1)));

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(float), typeof(EnvironmentPreviewEffect),
                new UIPropertyMetadata(1f, PixelShaderConstantCallback(2)));

        public EnvironmentPreviewEffect()
        {
            PixelShader = new PixelShader
                {
                    UriSource = IoUtilities.GetPackUri("UI/RenderWindow/Controls/Effects/EnvironmentPreviewFx.ps", typeof(EnvironmentPreviewEffect))
                };
            // Pushes the initial sampler value and the default constants so the shader has them
            // before any property is set.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(MultiplierProperty);
            UpdateShaderValue(RotationProperty);
            UpdateShaderValue(IsEnabledProperty);
        }

        public System.Windows.Media.Brush Input
        {
            get { return (System.Windows.Media.Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public float Multiplier
        {
            get { return (float)GetValue(MultiplierProperty); }
            set { SetValue(MultiplierProperty, value); }
        }

        public float Rotation
        {
            // Converts the stored fraction back to degrees: a stored 0.25 reads as 90.
            get { return (float)GetValue(RotationProperty) * 360f; }
            // Stores degrees as a fraction of a turn: 90 becomes 0.25 and 450 becomes 1.25. No
            // wrapping is done here.
            set { SetValue(RotationProperty, value/360f); }
        }

        public bool IsEnabled
        {
            // The stored float reads as enabled above 0.5, so only the 1 written for true counts.
            get { return (float)GetValue(IsEnabledProperty) > 0.5; }
            set { SetValue(IsEnabledProperty, value ? 1f : 0f); }
        }
    }
}
