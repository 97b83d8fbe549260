/*
 * Shows the environment image on a full sphere or a hemisphere that share one environment
 * material. SetFlattenFloor enables exactly one of the two shapes. SetRadius scales both about the
 * origin, and the image, brightness, rotation and height setters forward to the material. The
 * constructor starts with the floor not flattened, a radius of 25 and a height of 2.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Maths;
using System;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Background
{
    public class RprEnvironmentSphere : IDisposable
    {
        /// <summary>
        /// The hemisphere is built with half the vertical segments, 15.
        /// </summary>
        private const int HSegments = 60;
        private const int VSegments = 30;

        private const float Offset = 0.0f;
        private const float MaxRadius = 9000f;

        private RprSphere PrepassSphere { get; }
        private RprHemisphere PrepassHemisphere { get; }
        private RprEnvironmentMaterial Material { get; }

        public RprEnvironmentSphere(IRprContext context, IRprMaterials materials)
        {
            PrepassSphere = new RprSphere(context, materials, 1f, HSegments, VSegments, true);
            PrepassHemisphere = new RprHemisphere(context, materials, 1f, HSegments, VSegments / 2, true);
            Material = new RprEnvironmentMaterial(materials.System);

            PrepassSphere.SetMaterial(Material);
            PrepassHemisphere.SetMaterial(Material);

            SetFlattenFloor(false);
            SetRadius(25.0f);
            SetHeight(2.0f);
        }

        public virtual void Dispose()
        {
            Material.Dispose();
            PrepassSphere.Dispose();
            PrepassHemisphere.Dispose();
        }

        public void SetRadius(float radius)
        {
            // Radii above 9000 are clamped, so 12000 becomes 9000; there is no lower bound.
            radius = Math.Min(radius, MaxRadius);

            var transform = Matrix.Scaling(radius, radius, radius);
            transform.SetTranslation(0f, 0f, 0f);
            
            PrepassSphere.SetTransform(transform);
            PrepassHemisphere.SetTransform(transform);
        }

        public void SetRotation(float rotation)
        {
            Material.SetRotation(rotation);
        }

        public void SetHeight(float height)
        {
            // With Offset at 0, the height passes through unchanged.
            Material.SetHeight(height + Offset);
        }

        public void SetImage(IntPtr image)
        {
            Material.SetImage(image);
        }

        public void SetBrightness(float brightness)
        {
            Material.SetBrightness(brightness);
        }

        public void SetFlattenFloor(bool flattenFloor)
        {
            SetVisibility(PrepassSphere, !flattenFloor, true);
            SetVisibility(PrepassHemisphere, flattenFloor, true);
        }

        private void SetVisibility(RprShape shape, bool visible, bool prepass)
        {
            // Both shapes are first marked not visible, then given individual flags. A shape that
            // is not in use has every listed flag cleared, and neither shape casts shadows.
            shape.SetVisible(false);
            // Primary-only visibility is set only when the shape is visible and prepass is
            // requested.
            shape.SetVisibilityFlag(ShapeInfo.VISIBILITY_PRIMARY_ONLY_FLAG, visible && prepass);
            shape.SetVisibilityFlag(ShapeInfo.VISIBILITY_TRANSPARENT, visible);
            shape.SetVisibilityFlag(ShapeInfo.VISIBILITY_REFLECTION, visible);
            shape.SetVisibilityFlag(ShapeInfo.VISIBILITY_REFRACTION, visible);
            shape.SetVisibilityFlag(ShapeInfo.VISIBILITY_GLOSSY_REFLECTION, visible);
            shape.SetVisibilityFlag(ShapeInfo.VISIBILITY_GLOSSY_REFRACTION, visible);
            shape.SetCastsShadow(false);
        }
    }
}
