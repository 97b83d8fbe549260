/*
 * Builds an environment material on the uber shader. A spherical UV projection, offset by a
 * rotation value, samples an image; the image color is multiplied by a brightness factor and fed
 * in as single-sided emission. The constructor wires the UV, rotation and brightness nodes.
 * SetImage creates the texture and sets the shader inputs, so the image shows only after it runs.
 * Rotation, height and brightness only update node inputs and can be set in any order.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Framework.Maths;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Background
{
    /// <summary>
    /// Uber shader based environment material for RPR
    /// </summary>
    public class RprEnvironmentMaterialUber : RprNodeMaterial
    {
        private RprShader Shader { get; }

        private RprArithmeticNode Brightness { get; }
        private RprUvProceduralNode Uv { get; }
        private RprArithmeticNode Rotation { get; }

        public RprEnvironmentMaterialUber(RprMaterialSystem system)
            : base(system)
        {
            Shader = UberShader();
            Brightness = Mul(null, null);
            Uv = UvProcedural(MaterialNodeUvType.SPHERICAL);
            // Color1 of this add node is the rotation offset that SetRotation sets; only its first
            // component is non-zero.
            Rotation = Add(Uv, null);
            SurfaceShader = Shader;
        }

        /// <summary>
        /// Set the image pointer to use as environment source
        /// </summary>
        public void SetImage(IntPtr ptr)
        {
            RprImage img = new RprImage(ptr);
            img.SetWrap(ImageWrapType.REPEAT);


            var env = ImageTexture(img);
            env.SetUv(Rotation);
            Brightness.SetColor0(env);

            Shader.SetInput(MaterialInput.UBER_DIFFUSE_WEIGHT, new RprFloatValue(0.0f));
            Shader.SetInput(MaterialInput.UBER_EMISSION_WEIGHT, new RprFloatValue(1.0f));
            Shader.SetInput(MaterialInput.UBER_EMISSION_COLOR, Brightness);
            Shader.SetInput(MaterialInput.UBER_EMISSION_MODE, new RprUintValue(UberMaterialEmissionMode.SINGLESIDED));
        }

        /// <summary>
        /// Angle in degrees
        /// </summary>
        public void SetRotation(float rotation)
        {            
            // Degrees become a fraction of a full turn, negated and shifted by 0.5: 0° gives 0.5
            // and 90° gives 0.25.
            var r = Maths.ToRadians(-rotation) / Maths.TwoPI + 0.5f;            
            Rotation.SetColor1(new RprFloatValue(r, 0.0f, 0.0f, 0.0f));
        }

        public void SetHeight(float height)
        {
            Uv.SetOrigin(new RprFloatValue(0.0f, height, 0.0f, 1.0f));
        }

        public void SetBrightness(float brightness)
        {
            Brightness.SetColor1(new RprFloatValue(brightness));
        }
    }
}
