/*
 * Base composite that either owns a native composite created in a context, or describes an
 * image-filter stage through RifComposite with no native handle. The protected helpers let derived
 * classes build arithmetic, constant, lerp, normalize, gamma and frame-buffer nodes. They all go
 * through one RprCompositeSource per instance, created on first use. Dispose, SetSize and
 * ComputeInputComposites pass through to that source only once it has been created.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Engine.FrameBuffers;
using System;
using System.Linq;
using Rpr = LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites


{
    public class RprComposite : RprObject
    {
        /// <summary>
        /// Kept so the helper source can be created later in the same context as this composite.
        /// </summary>
        private IRprContext Context { get; }

        /// <summary>
        /// Stays null until a helper method first reads Composites, so composites that never build
        /// sub-nodes never allocate a source.
        /// </summary>
        private RprCompositeSource _composites;

        private RprCompositeSource Composites
        {
            get
            {
                // Creates the source on first access. Every later helper call reuses it, so every
                // node built here shares one source and is disposed together with it.
                if (this._composites == null) {
                    this._composites = new RprCompositeSource(Context);
                }
                return this._composites;
            }
        }


        public RprComposite(IRprContext context, Rpr.CompositeType type)
        {
            this.Context = context;
            // Writes the native handle straight into the base field that Ptr exposes. RifComposite
            // stays null on this path.
            Rpr.ContextCreateComposite(context.Ptr, type, out this._ptr);
        }

        /// <summary>
        /// An image-filter stage: it is described by RifComposite and has no native composite.
        /// </summary>
        public RprComposite(IRprContext context, RifComposite.CompositeType type, string name)
        {
            this.Context = context;
            // No native composite is created on this path, so RifComposite is the only description
            // of the stage.
            this.RifComposite = new RifComposite(type, name);
        }

        /// <summary>
        /// Null for composites built from a native composite type.
        /// </summary>
        public RifComposite RifComposite { get; }

        /// <summary>
        /// Works only on composites built with the image-filter constructor, because RifComposite
        /// is assigned nowhere else.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            RifComposite.Enabled = enabled;
        }


        public override void Dispose()
        {
            // Disposes the helper source first, then lets the base release this composite's own
            // handle.
            if (this._composites != null)
            {
                this._composites.Dispose();
            }

            base.Dispose();
        }


        public void Compute(RprFrameBuffer frameBuffer)
        {
            // Evaluates this composite into the given frame buffer through the native handle in
            // Ptr.
            Rpr.CompositeCompute(Ptr, frameBuffer.Ptr);
        }

        /// <summary>
        /// Does nothing until a helper has created the source. Overrides can add their own resizing
        /// on top of this.
        /// </summary>
        public virtual void SetSize(int width, int height)
        {
            if (_composites != null)
            {
                _composites.SetSize(width, height);
            }
        }

        /// <summary>
        /// Passes the call to the sub-nodes held by the source, and does nothing when no helper has
        /// been called.
        /// </summary>
        public virtual void ComputeInputComposites()
        {
            if (_composites != null)
            {
                _composites.ComputeInputComposites();
            }
        }

        /// <summary>
        /// Each helper returns a node owned by the shared source, so callers should not dispose it
        /// on its own.
        /// </summary>
        protected RprArithmeticComposite Add(RprComposite a, RprComposite b)
        {
            return Composites.Add(a, b);
        }

        protected RprArithmeticComposite Sub(RprComposite a, RprComposite b)
        {
            return Composites.Sub(a, b);
        }

        protected RprArithmeticComposite Mul(RprComposite a, RprComposite b)
        {
            return Composites.Mul(a, b);
        }

        protected RprArithmeticComposite Div(RprComposite a, RprComposite b)
        {
            return Composites.Div(a, b);
        }

        protected RprArithmeticComposite Pow(RprComposite a, RprComposite b)
        {
            return Composites.Pow(a, b);
        }

        protected RprArithmeticComposite Dot3(RprComposite a, RprComposite b)
        {
            return Composites.Dot3(a, b);
        }

        protected RprArithmeticComposite Min(RprComposite a, RprComposite b)
        {
            return Composites.Min(a, b);
        }

        protected RprArithmeticComposite Max(RprComposite a, RprComposite b)
        {
            return Composites.Max(a, b);
        }

        protected RprArithmeticComposite SelectX(RprComposite a)
        {
            return Composites.SelectX(a);
        }

        protected RprArithmeticComposite SelectY(RprComposite a)
        {
            return Composites.SelectY(a);
        }

        protected RprArithmeticComposite SelectZ(RprComposite a)
        {
            return Composites.SelectZ(a);
        }

        protected RprArithmeticComposite SelectW(RprComposite a)
        {
            return Composites.SelectW(a);
        }

        protected RprArithmeticComposite ShuffleYZWX(RprComposite a)
        {
            return Composites.ShuffleYZWX(a);
        }

        protected RprArithmeticComposite ShuffleZWXY(RprComposite a)
        {
            return Composites.ShuffleZWXY(a);
        }

        protected RprArithmeticComposite ShuffleWXYZ(RprComposite a)
        {
            return Composites.ShuffleWXYZ(a);
        }

        protected RprArithmeticComposite Combine(RprComposite a, RprComposite b)
        {
            return Composites.Combine(a, b);
        }

        /// <summary>
        /// Also creates the source on first use, like the arithmetic helpers.
        /// </summary>
        protected RprFrameBufferComposite FrameBuffer()
        {
            return Composites.FrameBuffer();
        }

        protected RprConstantComposite Constant(float x)
        {
            return Composites.Constant(x);
        }

        protected RprConstantComposite Constant(float x, float y, float z, float w)
        {
            return Composites.Constant(x, y, z, w);
        }

        protected RprLerpValueComposite LerpValue(RprComposite a, RprComposite b, RprComposite weight)
        {
            return Composites.LerpValue(a, b, weight);
        }

        protected RprNormalizeComposite Normalize(RprComposite color, Rpr.Aov aov)
        {
            return Composites.Normalize(color, aov);
        }

        protected RprGammaCorrectionComposite GammaCorrection(RprComposite color)
        {
            return Composites.GammaCorrection(color);
        }
    }
}
