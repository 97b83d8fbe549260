/*
 * Holds a set of scene lights and merges light lists by intensity.
 */
using LANLETRA.ProRender.Framework.Data;
using System;

namespace LANLETRA.ProRender.Engine.Lights
{
	public class RprLightsChanged
	{
		public LightsData SceneLights { get; }

		public RprLightsChanged(LightsData sceneLights)
		{
			SceneLights = sceneLights;
		}

		/// <summary>
		/// Lights from both sets with intensity strictly above threshold are kept, strongest first;
		/// null sets are skipped and an empty result returns null. With threshold 0.1, intensities
		/// 0.1, 2 and 0.5 give 2 then 0.5.
		/// </summary>
		public static LightsData SortLights(LightsData sceneLights, LightsData ExtraLights, float threshold)
		{
			var data = new LightsData();
			if (sceneLights != null)
			{
				foreach (var light in sceneLights.Lights)
				{
					if (light.Intensity > threshold)
						data.AddLight(light);
				}
			}
			if (ExtraLights != null)
			{
				foreach (var light in ExtraLights.Lights)
				{
					if (light.Intensity > threshold)
						data.AddLight(light);
				}
			}
			// List.Sort is unstable, so lights with equal intensity may come out in any order.
			data.Lights.Sort((lhs, rhs) => rhs.Intensity.CompareTo(lhs.Intensity));
			if (data.Lights.Count == 0)
				return null;
			return data;
		}
	}
}
