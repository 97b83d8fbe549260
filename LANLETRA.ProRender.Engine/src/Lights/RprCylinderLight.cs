/*
 * Represents a cylinder-shaped area light as a unit cylinder mesh of 100 segments, which is
 * stretched to the light's length and radius whenever transform data arrives.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.Lights
{
    public class RprCylinderLight : RprAreaLight
    {
        private const int Segments = 100;
        private const float MinRadius = 0.002F;

        public RprCylinderLight(IRprContext context, IRprMaterials materials) : base(context, materials)
        {
            SetShape(new RprCylinder(context, materials, 1.0f, 1.0f, Segments));
        }

        protected override void SetTransform(LightData data)
        {
            if (data.Transform == null)
                return;

            // Clamps the radius so the cylinder never collapses: a Radius of 0 or -1 gives r =
            // 0.002, while 0.5 stays 0.5.
            float r = Math.Max(MinRadius, data.Radius);
            Matrix transform = data.Transform * Matrix.Scaling(data.Size.X, r, r);

            Shape.SetTransform(transform);
        }
    }
}
