/*
 * Drives a compiled pixel shader that draws the background gradient preview from two colours and
 * an on/off flag. Each dependency property is bound to a shader constant register through
 * PixelShaderConstantCallback: top colour to c0, bottom colour to c1 and the flag to c2.
 * EnvironmentViewModel builds a new instance whenever the background type is Gradient and applies
 * it to the background preview image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LANLETRA.ProRender.Framework.Utilities;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects
{
    public class BackgroundPreviewEffect : ShaderEffect
    {
        public static readonly DependencyProperty TopColorProperty =
            DependencyProperty.Register("TopColor", typeof(Color), typeof(BackgroundPreviewEffect),
                new UIPropertyMetadata(Colors.Black, PixelShaderConstantCallback(0)));

        public static readonly DependencyProperty BottomColorProperty =
            DependencyProperty.Register("BottomColor", typeof(Color), typeof(BackgroundPreviewEffect),
                new UIPropertyMetadata(Colors.Black, PixelShaderConstantCallback(1)));

        /// <summary>
        /// Registered as float because shader constants are floating-point. The bool IsEnabled
        /// wrapper below maps it to 1 or 0.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(float), typeof(BackgroundPreviewEffect),
                new UIPropertyMetadata(1f, PixelShaderConstantCallback(2)));

        public BackgroundPreviewEffect()
        {
            PixelShader = new PixelShader
            {
                UriSource = IoUtilities.GetPackUri("UI/RenderWindow/Controls/Effects/BackgroundPreviewFx.ps", typeof(BackgroundPreviewEffect))
            };
            // Pushes the default black colours and the enabled flag so the shader starts with
            // defined values before any colour is set.
            UpdateShaderValue(TopColorProperty);
            UpdateShaderValue(BottomColorProperty);
            UpdateShaderValue(IsEnabledProperty);
        }

        public Color TopColor
        {
            get { return (Color)GetValue(TopColorProperty); }
            set { SetValue(TopColorProperty, value); }
        }

        public Color BottomColor
        {
            get { return (Color)GetValue(BottomColorProperty); }
            set { SetValue(BottomColorProperty, value); }
        }
        
        public bool IsEnabled
        {
            // Any stored value above 0.5 reads as enabled, so 1 gives true and 0 gives false.
            get { return (float)GetValue(IsEnabledProperty) > 0.5; }
            set { SetValue(IsEnabledProperty, value ? 1f : 0f); }
        }
    }
}
