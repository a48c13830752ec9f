/*
 * Exposes a compiled pixel shader as a WPF effect with one brush input and four four-component
 * constants. The input brush is bound to sampler register 0, and P0, C1, C2 and P3 to constant
 * registers 0 to 3. Changing a property pushes its value into its register.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace PcbInstaller
{
    /// <summary>WPF-обёртка над pixel-шейдером из Assets/lava.ps.</summary>
    internal sealed class LavaEffect : ShaderEffect
    {
        /// <summary>
        /// Loaded once and shared by every instance of the effect.
        /// </summary>
        private static readonly PixelShader Shader = new PixelShader
        {
            UriSource = new Uri("pack://application:,,,/Assets/lava.ps")
        };

        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(
            "Input", typeof(LavaEffect), 0);
        public static readonly DependencyProperty P0Property = Reg("P0", 0, new Point4D(0, 1.0, 0.0, 0.0));
        public static readonly DependencyProperty C1Property = Reg("C1", 1, new Point4D(0.070, 0.95, 0.53, 1.0));
        public static readonly DependencyProperty C2Property = Reg("C2", 2, new Point4D(0.50, 1.0, 0.80, 1.0));
        public static readonly DependencyProperty P3Property = Reg("P3", 3, new Point4D(1.0, 0.0, 0.60, 0.0));

        /// <summary>
        /// PixelShaderConstantCallback copies each new value into the given constant register.
        /// </summary>
        private static DependencyProperty Reg(string name, int register, Point4D def) =>
            DependencyProperty.Register(name, typeof(Point4D), typeof(LavaEffect),
                new UIPropertyMetadata(def, PixelShaderConstantCallback(register)));

        /// <summary>
        /// The callbacks fire only on change, so UpdateShaderValue pushes the input and the default
        /// constants to the shader at construction.
        /// </summary>
        public LavaEffect()
        {
            PixelShader = Shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(P0Property);
            UpdateShaderValue(C1Property);
            UpdateShaderValue(C2Property);
            UpdateShaderValue(P3Property);
        }

        public Brush Input { get => (Brush)GetValue(InputProperty); set => SetValue(InputProperty, value); }
        public Point4D P0 { get => (Point4D)GetValue(P0Property); set => SetValue(P0Property, value); }
        public Point4D C1 { get => (Point4D)GetValue(C1Property); set => SetValue(C1Property, value); }
        public Point4D C2 { get => (Point4D)GetValue(C2Property); set => SetValue(C2Property, value); }
        public Point4D P3 { get => (Point4D)GetValue(P3Property); set => SetValue(P3Property, value); }
    }
}
