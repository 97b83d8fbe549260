/*
 * Gamma-corrects a colour composite. Its gamma lives on the context rather than on the node, so
 * the context is kept for SetGamma.
 */
using LANLETRA.ProRender.Engine.Core;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprGammaCorrectionComposite : RprComposite
    {
        /// <summary>
        /// Needed only by SetGamma, which writes a context parameter, so a change reaches every
        /// node that reads that context's display gamma.
        /// </summary>
        private readonly IRprContext _context;

        public RprGammaCorrectionComposite(IRprContext context)
            : base(context, CompositeType.GAMMA_CORRECTION)
        {
            _context = context;
        }

        public RprGammaCorrectionComposite(IRprContext context, RprComposite color)
            : this(context)
        {
            SetColor(color);
        }

        public void SetColor(RprComposite composite)
        {
            // Passing null throws, because the Ptr of the composite is read.
            CompositeSetInputC(Ptr, "gammacorrection.color", composite.Ptr);
        }

        /// <summary>
        /// The composite corrects with the context's display gamma, so this sets that parameter.
        /// </summary>
        public void SetGamma(float gamma)
        {
            ContextSetParameter1f(_context.Ptr, "displaygamma", gamma);
        }
    }
}
