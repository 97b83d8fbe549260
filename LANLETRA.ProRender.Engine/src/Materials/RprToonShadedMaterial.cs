/*
 * Builds a toon-shaded surface shader either from a single flat color or from a stepped ramp of
 * darkening colors. The ramp is looked up by how directly the surface faces the incoming
 * direction. SetFromData is the entry point for data-driven updates. It skips identical data,
 * rebuilds the shader, and rebinds it to every shape in _attachedShapes, so those shapes keep
 * showing the current material.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Maths;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Materials
{
    public class RprToonShadedMaterial : RprNodeMaterial
    {
        private RprBufferSamplerNode _bufferSampler;
        private RprToonClosureShader _toonShader;
        private int _rampArrayLength;

        public RprToonShadedMaterial(RprMaterialSystem system, RprValue color) : base(system)
        {
            _toonShader = ToonClosureShader(
                color,
                null,
                null,
                null);

            SurfaceShader = _toonShader;
        }

        public RprToonShadedMaterial(RprMaterialSystem system, MaterialData data) : base(system)
        {
            SetFromData(data);
        }

        public void SetFromData(MaterialData data)
        {
            // Unchanged data returns early, so repeated calls with equal data neither rebuild
            // nodes nor touch attached shapes.
            if (data.Equals(Data))
            {
                return;
            }

            Data = data;

            // A ramp of zero means no shading steps, so the diffuse color feeds the toon shader
            // directly.
            if (Data.Ramp == 0)
            {
                _toonShader = ToonClosureShader(
                    new RprFloatValue(Data.DiffuseColor),
                    null,
                    null,
                    null);

                SurfaceShader = _toonShader;
            }
            else
            {
                CreateMaterial(data.DiffuseColor, data.Ramp);
            }

            // Shapes hold the previous shader pointer, so each one must be pointed at the newly
            // built SurfaceShader.
            foreach (RprShape shape in _attachedShapes)
            {
                ShapeSetMaterial(shape.Ptr, SurfaceShader.Ptr);
            }
        }

        private void CreateMaterial(Color color, int ramp)
        {
            // This must be set before CalculateRampData, which sizes its arrays from it.
            _rampArrayLength = ramp;

            var rampData = CalculateRampData(color);

            var normal = (RprValue)InputLookup(MaterialNodeLookup.N);
            var incomingDirection = (RprValue)InputLookup(MaterialNodeLookup.INVEC);

            // The dot product of the normal and the incoming direction measures how much the
            // surface faces the view. Subtracting it from a zero vector flips its sign.
            var dotNode = Dot3(normal, incomingDirection);
            dotNode = Sub(new RprFloatValue(0, 0, 0, 0), dotNode);
            // The facing term is scaled by the ramp's entry count (ramp + 1) so it spans the ramp
            // buffer indices.
            var mulNode = Mul(dotNode,
               new RprFloatValue(_rampArrayLength + 1, _rampArrayLength + 1, _rampArrayLength + 1, _rampArrayLength + 1));

            _bufferSampler = BufferSampler(rampData, mulNode);

            _toonShader = ToonClosureShader(
                _bufferSampler,
                null,
                null,
                null);

            SurfaceShader = _toonShader;
        }

        /// <summary>
        /// Returns (ramp + 1) RGBA entries, flattened to four floats each.
        /// </summary>
        private float[] CalculateRampData(Color color)
        {
            var result = new float[(_rampArrayLength + 1) * 4];
            var colors = new Color[_rampArrayLength + 1];
            colors[0] = color;
            colors[_rampArrayLength] = Color.Black;

            // Each middle entry halves the previous RGB and keeps the base alpha. For example,
            // with ramp 2 and r 0.8 the entries are 0.8, 0.4, then black. With ramp 1 the loop is
            // skipped, leaving only color and black.
            for (int i = 1; i < _rampArrayLength; ++i)
            {
                colors[i].r = colors[i - 1].r / 2;
                colors[i].g = colors[i - 1].g / 2;
                colors[i].b = colors[i - 1].b / 2;
                colors[i].a = color.a;
            }

            var j = 0;
            // Reversing puts black at index 0 and the base color last, so larger lookup values
            // give brighter entries.
            foreach (var item in colors.Reverse())
            {
                result[j] = item.r;
                result[j + 1] = item.g;
                result[j + 2] = item.b;
                result[j + 3] = item.a;
                j += 4;
            }

            return result;
        }
    }
}
