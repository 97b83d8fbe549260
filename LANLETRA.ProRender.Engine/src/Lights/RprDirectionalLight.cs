/*
 * Wraps a native directional light. Its radiant power is the color multiplied by the intensity. It
 * is oriented either from a supplied transform or from a direction vector converted into yaw and
 * pitch rotations.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.Lights
{
    public class RprDirectionalLight : RprLight
    {
        public RprDirectionalLight(IRprContext context) : base(context)
        {
            Rpr.ContextCreateDirectionalLight(context.Ptr, out IntPtr light);
            _ptr = light;
        }

        protected override void SetIntensity(LightData data)
        {
            Color color = data.Color * data.Intensity;
            Rpr.DirectionalLightSetRadiantPower3f(Ptr, color.r, color.g, color.b);
        }

        protected override void SetTransform(LightData data)
        {
            if (data.Transform != null)
            {
                Rpr.LightSetTransform(Ptr, true, data.Transform);
            }
            else
            {
                // Calculate transform from direction
                Vector3 dir = -data.Direction.Normalized;
                // The direction is negated before use. Pitch is the angle from the Y axis minus 90
                // degrees, so dir.Y = 0 gives pitch 0 and dir.Y = 1 gives -90.
                float pitch = (float)(Maths.ToDegrees(Math.Acos(dir.Y)) - 90);
                // Yaw is atan2(X, Z) in degrees, so dir = (1, 0, 0) gives a yaw of 90.
                float[] yawRotation = Matrix.RotationByYGenerate((float)Maths.ToDegrees(Math.Atan2(dir.X, dir.Z)));
                float[] pitchRotation = Matrix.RotationByXGenerate(pitch);
                float[] transform = Matrix.Matrix4x4Multiply(yawRotation, pitchRotation);

                Rpr.LightSetTransform(Ptr, true, transform);
            }
        }
    }
}
