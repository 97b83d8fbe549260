/*
 * Wraps a RIF bloom filter node. The constructor creates the node and, when a source composite is
 * given, links it as the color0 input. SetInput can supply or replace that link later. The radius,
 * threshold and weight setters forward their values unchanged as float inputs of the filter.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprBloomComposite : RprComposite
    {
        public RprBloomComposite(IRprContext context, RprComposite color = null, string name = null)
            : base(context, RifComposite.CompositeType.FILTER_BLOOM, name)
        {
            if (color != null)
            {
                RifComposite.InputC("color0", color.RifComposite);
            }
        }

        public void SetInput(RprComposite color)
        {
            RifComposite.InputC("color0", color.RifComposite);
        }

        public void SetRadius(float r)
        {
            RifComposite.SetInput1f("radius", r);
        }
        public void SetThreshold(float t)
        {
            RifComposite.SetInput1f("threshold", t);
        }
        public void SetWeight(float w)
        {
            RifComposite.SetInput1f("weight", w);
        }
    }
}
