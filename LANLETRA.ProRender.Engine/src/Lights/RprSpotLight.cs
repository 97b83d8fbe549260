/*
 * Wraps a native spot light. SetIntensity sets both radiant power and cone angles, and
 * SetTransform uses the given matrix or builds one at Position facing Direction.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
	public class RprSpotLight : RprLight
	{
		public RprSpotLight(IRprContext context)
			: base(context)
		{
			Core.Rpr.ContextCreateSpotLight(context.Ptr, out _ptr);
		}

		protected override void SetIntensity(LightData data)
		{
			var intensity = data.Color * data.Intensity;
			Core.Rpr.SpotLightSetRadiantPower3f(Ptr, intensity.r, intensity.g, intensity.b);
			// Cone angles are set together with power, so they change only when SetIntensity runs.
			Core.Rpr.SpotLightSetConeShape(Ptr, data.SpotAngleInner, data.SpotAngleOuter);
		}

		protected override void SetTransform(LightData data)
		{
			if (data.Transform != null)
				Core.Rpr.LightSetTransform(Ptr, true, data.Transform);
			else
			{
				var pos = data.Position;
				var dir = data.Direction.Normalized;
				// Direction is normalized before the look-at matrix is built, and the third
				// argument is passed as null.
				var matrix = Framework.Maths.Matrix.LookAt(dir, pos, null);
				Core.Rpr.LightSetTransform(Ptr, true, matrix);
			}
		}
	}
}
