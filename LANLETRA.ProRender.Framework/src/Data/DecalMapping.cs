/*
 * Computes a decal's placement on one target from its position, normal, tangent and UV offset.
 * Only Project and Cylindrical decals get a normal and a tangent, and only they are moved from the
 * target's stored transform to its current one. DecalTarget.GetMapping builds these objects, and
 * Equals compares all four vectors.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class DecalMapping : IEquatable<DecalMapping>
    {
        public Vector3 Position { get; }
        public Vector3 Normal { get; }
        public Vector3 Tangent { get; }
        public Vector3 Offset { get; }

        public DecalMapping(DecalData decal, Matrix originalTransform, Matrix currentTransform)
        {
            Position = new Vector3(decal.PositionX, decal.PositionY, decal.PositionZ);
            Offset = new Vector3(decal.OffsetX, decal.OffsetY, 0);

            // Other projection types return here. Position and Offset stay as the raw decal
            // values, Normal and Tangent are never assigned, and no transform is applied.
            if (decal.ProjectionType != DecalProjectionType.Project && decal.ProjectionType != DecalProjectionType.Cylindrical)
            {
                return;
            }

            Normal = new Vector3(decal.NormalX, decal.NormalY, decal.NormalZ);

            var angle = (float)decal.Angle;

            if (decal.HasTangent)
            {
                Tangent = new Vector3(decal.TangentX, decal.TangentY, decal.TangentZ);
            }
            else
            {
                if (decal.AxisAlign)
                {
                    // When AxisAlign is set, the normal goes through ZeroMinimumDimension and is
                    // normalized before the tangent is derived from it.
                    Normal = Normal.ZeroMinimumDimension().Normalized;
                }

                // Acos needs Normal.Y within [-1, 1], or it gives NaN. For example, normal (0,0,1)
                // gives a pitch of 90-90 = 0 and a heading of atan2(0,1) = 0. Normal (0,1,0) gives
                // a pitch of 0-90 = -90.
                var pitch = (float)(Maths.Maths.ToDegrees(Math.Acos(Normal.Y)) - 90);
                var heading = (float)Maths.Maths.ToDegrees(Math.Atan2(Normal.X, Normal.Z));
                var original = (Matrix.RotationByYGenerate(heading) * Matrix.RotationByXGenerate(pitch)).TransformVector(Vector3.YAxis);
                // The default up vector is spun about the normal by the decal's Angle, and the
                // cross product then makes the tangent perpendicular to the normal.
                var tangent = Matrix.RotationAxisAngle(Normal, angle).TransformVector(original);
                Tangent = Vector3.Cross(Normal, tangent);
            }

            // Remove original target transform.

            var inverse = originalTransform.Inverse();

            // Undoing the transform the target had when the decal was placed comes before applying
            // the current one, so a body that has moved carries the decal with it.
            Position = inverse.TransformPoint(Position);
            Normal = inverse.TransformVector(Normal);
            Tangent = inverse.TransformVector(Tangent);

            // Apply current target transform.

            Position = currentTransform.TransformPoint(Position);
            Normal = currentTransform.TransformVector(Normal);
            Tangent = currentTransform.TransformVector(Tangent);

            // Transform tangent space rotation to a normal space rotation.
            if (!decal.HasTangent)
            {
                // A derived tangent already includes Angle, so the offset is turned by -Angle to
                // keep it in the rotated frame. A stored tangent leaves the offset unchanged.
                var rot = Matrix.RotationAxisAngle(Vector3.ZAxis, -angle);

                Offset = rot.TransformVector(Offset);
            }
        }

        public bool Equals(DecalMapping other)
        {
            return other != null
                && Position == other.Position
                && Normal == other.Normal
                && Tangent == other.Tangent
                && Offset == other.Offset;
        }
    }
}
