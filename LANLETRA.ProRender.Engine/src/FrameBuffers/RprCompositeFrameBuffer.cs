/*
 * Base for frame buffers whose pixels are computed from other buffers through a graph of
 * composites rather than rendered directly. Subclasses build the graph with the protected helpers,
 * which all delegate to one lazily created RprCompositeSource. Resolve computes the input
 * composites and runs the optional filter queue, then the subclass's Compute, then the base
 * resolve. Update and CreateBuffers keep the composites sized to this buffer's scaled Width and
 * Height.
 */
using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public abstract class RprCompositeFrameBuffer : RprFrameBuffer
    {
        public string Name { get; }

        /// <summary>
        /// Null until first reached through Composites, so a subclass that builds no node never
        /// allocates a source; Dispose and the size and compute helpers check for null.
        /// </summary>
        private RprCompositeSource _composites;

        /// <summary>
        /// Set only when the renderer has a RIF context; it stays null otherwise, and each use
        /// checks for it.
        /// </summary>
        private RprFilterCompositeQueue FilterQueue { get; }
        private RprCompositeSource Composites
        {
            get
            {
                if (_composites == null)
                {
                    _composites = new RprCompositeSource(Context);
                }

                return _composites;
            }
        }

        /// <summary>
        /// Composite buffers never use a normalize-only resolve; requiresResolve is passed through
        /// so a subclass chooses whether its output is copied into a separate resolved buffer.
        /// </summary>
        public RprCompositeFrameBuffer(Core.IRprRenderer renderer, string name, bool requiresResolve) : base(renderer, requiresResolve, false)
        {
            Name = name;

            if (renderer.RifContext != null)
            {
                FilterQueue = new RprFilterCompositeQueue(renderer.RifContext);
            }
        }

        public override void Dispose()
        {
            if (_composites != null)
            {
                _composites.Dispose();
            }

            if (FilterQueue != null)
            {
                FilterQueue.Dispose();
            }

            base.Dispose();
        }

        /// <summary>
        /// The base step only resizes the composites; overrides call it first and then rebind their
        /// inputs to the given AOV buffers.
        /// </summary>
        public virtual void Update(Dictionary<Core.Rpr.Aov, RprAovFrameBuffer> aovs, RprAovFrameBuffer prepass)
        {
            UpdateCompositeSize();
        }

        public abstract void Compute();

        public virtual void Filter()
        {
            // Input composites are computed before the filter queue runs, so the filters read
            // current inputs.
            ComputeInputComposites();

            if (FilterQueue != null)
            {
                FilterQueue.Execute();
            }
        }

        protected override void CreateBuffers()
        {
            base.CreateBuffers();
            // Runs after the base has recreated the buffers, so the composites take the new scaled
            // size.
            UpdateCompositeSize();
        }

        public override void Resolve()
        {
            // Order matters: filtering prepares the inputs, Compute writes this buffer, and only
            // then does the base resolve copy the result and mark cached pixels stale.
            Filter();
            Compute();
            base.Resolve();
        }

        /// <summary>
        /// The two-input helpers build a node combining existing composites; the node is held by
        /// the shared composite source, which this buffer disposes.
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

        protected RprArithmeticComposite Mod(RprComposite a, RprComposite b)
        {
            return Composites.Mod(a, b);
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

        /// <summary>
        /// The single-input helpers pick out or reorder the four components of one composite.
        /// </summary>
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

        protected RprFrameBufferComposite FrameBuffer()
        {
            return Composites.FrameBuffer();
        }

        /// <summary>
        /// Three overloads pass one, two or four floats straight through to the composite source.
        /// </summary>
        protected RprConstantComposite Constant(float x)
        {
            return Composites.Constant(x);
        }

        protected RprConstantComposite Constant(float v, float w)
        {
            return Composites.Constant(v, w);
        }

        protected RprConstantComposite Constant(float x, float y, float z, float w)
        {
            return Composites.Constant(x, y, z, w);
        }

        protected RprLerpValueComposite LerpValue(RprComposite a, RprComposite b, RprComposite weight)
        {
            return Composites.LerpValue(a, b, weight);
        }

        protected RprNormalizeComposite Normalize(RprComposite color, Core.Rpr.Aov aov)
        {
            return Composites.Normalize(color, aov);
        }

        protected RprGammaCorrectionComposite GammaCorrection(RprComposite color)
        {
            return Composites.GammaCorrection(color);
        }

        /// <summary>
        /// The named forms serve the filter-stage outputs (RprOutputFrameBufferBase). A name
        /// labels a filter stage; native composites carry none, so for them it is not kept.
        /// </summary>
        protected RprFrameBufferComposite FrameBuffer(string name)
        {
            return FrameBuffer();
        }

        protected RprNormalizeComposite Normalize(RprComposite color, Core.Rpr.Aov aov, string name)
        {
            return Normalize(color, aov);
        }

        protected RprGammaCorrectionComposite GammaCorrection(RprComposite color, string name)
        {
            return GammaCorrection(color);
        }

        /// <summary>
        /// Adds a composite built elsewhere to this buffer's graph, so it is sized, computed and
        /// disposed with the rest.
        /// </summary>
        protected T RegisterComposite<T>(T composite) where T : RprComposite
        {
            return Composites.RegisterComposite(composite);
        }

        protected RprSaturationComposite Saturation(RprComposite color, float saturation = 1.0f)
        {
            return Composites.Saturation(color, saturation);
        }

        protected RprFilterComposite Filter(Core.Rif.Rif.ImageFilterType type, int order)
        {
            // The queue handed to the source is null when the renderer has no RIF context.
            return Composites.Filter(type, order, Renderer, FilterQueue);
        }

        void UpdateCompositeSize()
        {
            // Skips sizing while no composites exist; Width and Height already include Scale.
            if (_composites != null)
            {
                _composites.SetSize(Width, Height);
            }
        }

        void ComputeInputComposites()
        {
            // Skips computing while no composites exist.
            if (_composites != null)
            {
                _composites.ComputeInputComposites();
            }
        }
    }
}
