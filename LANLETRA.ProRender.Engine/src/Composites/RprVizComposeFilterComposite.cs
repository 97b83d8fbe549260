/*
 * Wraps a RIF compose filter node that combines up to five composites. The base color,
 * environment, opacity, shadows and reflections go to the color0 to color4 inputs. Two float
 * strengths scale the shadow and reflection contributions.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprVizComposeFilterComposite : RprComposite
    {
        public RprVizComposeFilterComposite(IRprContext context, string name = null)
            : base(context, RifComposite.CompositeType.FILTER_VIZCOMPOSEFILTER, name)
        {
            // Both strengths start at 1.0, so the filter has defined values before any caller sets
            // them.
            SetShadowsStrenght(1.0f);
            SetReflectionsStrenght(1.0f);
        }

        public void SetColor(RprComposite color)
        {
            RifComposite.InputC("color0", color.RifComposite);
        }

        public void SetEnvironment(RprComposite color)
        {
            RifComposite.InputC("color1", color.RifComposite);
        }

        public void SetOpacity(RprComposite color)
        {
            RifComposite.InputC("color2", color.RifComposite);
        }

        public void SetShadows(RprComposite color)
        {
            RifComposite.InputC("color3", color.RifComposite);
        }

        public void SetReflections(RprComposite color)
        {
            RifComposite.InputC("color4", color.RifComposite);
        }

        public void SetShadowsStrenght(float value)
        {
            RifComposite.SetInput1f("shadowStrenght", value);
        }

        public void SetReflectionsStrenght(float value)
        {
            RifComposite.SetInput1f("reflectionStrenght", value);
        }
    }
}
