/*
 * Wraps a native point light whose radiant power is colour times intensity. Its placement is the
 * given transform or, failing that, a translation to Position.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
	public class RprPointLight : RprLight
	{
		public RprPointLight(IRprContext context)
			: base(context)
		{
			Core.Rpr.ContextCreatePointLight(context.Ptr, out _ptr);
		}

		protected override void SetIntensity(LightData data)
		{
			var intensity = data.Color * data.Intensity;
			Core.Rpr.PointLightSetRadiantPower3f(Ptr, intensity.r, intensity.g, intensity.b);
		}

		protected override void SetTransform(LightData data)
		{
			// Rotation and scale come only from an explicit transform; otherwise only position is
			// applied.
			if (data.Transform != null)
				Core.Rpr.LightSetTransform(Ptr, true, data.Transform);
			else
				Core.Rpr.LightSetTransform(Ptr, true, Framework.Maths.Matrix.Translation(data.Position));
		}
	}
}
