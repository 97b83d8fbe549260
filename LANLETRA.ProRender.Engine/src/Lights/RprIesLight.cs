/*
 * Wraps a native IES light. The constructor creates the handle, FromData loads the IES profile
 * after the base update, and the overrides set radiant power and placement.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Lights
{
	public class RprIesLight : RprLight
	{
		public RprIesLight(IRprContext context)
			: base(context)
		{
			Core.Rpr.ContextCreateIESLight(context.Ptr, out _ptr);
		}

		public override void FromData(LightData data)
		{
			base.FromData(data);
			// IesSize is passed for both size arguments.
			Core.Rpr.IESLightSetImageFromIESdata(Ptr, data.IesData, data.IesSize, data.IesSize);
		}

		protected override void SetIntensity(LightData data)
		{
			var intensity = data.Color * data.Intensity;
			// Power is the colour scaled by intensity, channel by channel.
			Core.Rpr.IESLightSetRadiantPower3f(Ptr, intensity.r, intensity.g, intensity.b);
		}

		protected override void SetTransform(LightData data)
		{
			// An explicit transform wins; otherwise the light is placed at Position, facing the
			// normalized Direction.
			if (data.Transform != null)
				Core.Rpr.LightSetTransform(Ptr, true, data.Transform);
			else
			{
				var pos = data.Position;
				var dir = data.Direction.Normalized;
				var matrix = Framework.Maths.Matrix.LookAt(dir, pos);
				Core.Rpr.LightSetTransform(Ptr, true, matrix);
			}
		}
	}
}
