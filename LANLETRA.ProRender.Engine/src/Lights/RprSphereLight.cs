/*
 * Represents a spherical area light as a unit sphere mesh of 200 by 100 segments, scaled uniformly
 * to the light's radius when transform data arrives.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.Lights
{
    public class RprSphereLight : RprAreaLight
    {
        private const int HSegments = 200;
        private const int VSegments = 100;
        private const float MinRadius = 0.002F;

        public RprSphereLight(IRprContext context, IRprMaterials materials) : base(context, materials)
        {
            SetShape(new RprSphere(context, materials, 1.0f, HSegments, VSegments));
        }

        protected override void SetTransform(LightData data)
        {
            if (data.Transform == null)
                return;

            // Radius is clamped to at least 0.002, so a Radius of 0 scales all three axes by
            // 0.002. Without a transform, the method returns early and nothing changes.
            float r = Math.Max(MinRadius, data.Radius);
            Matrix transform = data.Transform * Matrix.Scaling(r, r, r);

            Shape.SetTransform(transform);
        }
    }
}
