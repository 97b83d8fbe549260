/*
 * Creates composites for the context and keeps every one of them in a list. Dispose, SetSize and
 * ComputeInputComposites then reach the whole graph in registration order. Each factory method
 * builds one composite, often wired to the composites passed in, and returns it through
 * RegisterComposite. Composites created elsewhere can join the same fan-out by calling
 * RegisterComposite directly.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Framework.Events;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprCompositeSource : IDisposable
    {
        private IRprContext Context { get; }
        /// <summary>
        /// Registration order is the order of every fan-out call. The list has no duplicate check,
        /// so a composite registered twice gets each call twice.
        /// </summary>
        private List<RprComposite> _composites;

        public RprCompositeSource(IRprContext context)
        {
            Context = context;
            _composites = new List<RprComposite>(); 
        }

        public void Dispose()
        {
            // Disposes every registered composite but leaves the list filled.
            foreach (var composite in _composites)
                composite.Dispose();
        }

        public void SetSize(int width, int height)
        {
            // Forwards the new size to each composite, for example to filter composites that
            // resize their images.
            foreach (var composite in _composites)
                composite.SetSize(width, height);
        }

        public void ComputeInputComposites()
        {
            // Each composite computes its own inputs. Filter composites compute their images here
            // only while enabled.
            foreach (var composite in _composites)
                composite.ComputeInputComposites();
        }

        public RprArithmeticComposite Add(RprComposite a, RprComposite b)
        {
            // The binary factory methods differ only in the operation passed: each builds one
            // two-input arithmetic node over a and b.
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.ADD, a, b));
        }

        public RprArithmeticComposite Sub(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SUB, a, b));
        }

        public RprArithmeticComposite Mul(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.MUL, a, b));
        }

        public RprArithmeticComposite Div(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.DIV, a, b));
        }

        public RprArithmeticComposite Pow(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.POW, a, b));
        }

        public RprArithmeticComposite Mod(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.MOD, a, b));
        }

        public RprArithmeticComposite Dot3(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.DOT3, a, b));
        }

        public RprArithmeticComposite Min(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.MIN, a, b));
        }

        public RprArithmeticComposite Max(RprComposite a, RprComposite b)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.MAX, a, b));
        }

        public RprArithmeticComposite SelectX(RprComposite a)
        {
            // The single-input factory methods build an arithmetic node with only a connected; the
            // operation picks a component or reorders the components of a.
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SELECT_X, a));
        }

        public RprArithmeticComposite SelectY(RprComposite a)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SELECT_Y, a));
        }

        public RprArithmeticComposite SelectZ(RprComposite a)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SELECT_Z, a));
        }

        public RprArithmeticComposite SelectW(RprComposite a)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SELECT_W, a));
        }

        public RprArithmeticComposite ShuffleYZWX(RprComposite a)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SHUFFLE_YZWX, a));
        }

        public RprArithmeticComposite ShuffleZWXY(RprComposite a)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SHUFFLE_ZWXY, a));
        }

        public RprArithmeticComposite ShuffleWXYZ(RprComposite a)
        {
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.SHUFFLE_WXYZ, a));
        }
        
        public RprArithmeticComposite Combine(RprComposite a, RprComposite b)
        {
            // Combine takes two inputs like the binary operations above.
            return RegisterComposite(new RprArithmeticComposite(Context, MaterialNodeOp.COMBINE, a, b));
        }

        public RprFrameBufferComposite FrameBuffer()
        {
            // Created with no framebuffer bound. SetFrameBuffer must be called before it reads
            // anything.
            return RegisterComposite(new RprFrameBufferComposite(Context));
        }

        public RprConstantComposite Constant(float x)
        {
            // One value goes into all four components: Constant(0.5f) gives (0.5, 0.5, 0.5, 0.5).
            return RegisterComposite(new RprConstantComposite(Context, x, x, x, x));
        }

        public RprConstantComposite Constant(float v, float w)
        {
            // v fills the first three components and w the fourth: Constant(0.2f, 1f) gives (0.2,
            // 0.2, 0.2, 1).
            return RegisterComposite(new RprConstantComposite(Context, v, v, v, w));
        }

        public RprConstantComposite Constant(float x, float y, float z, float w)
        {
            return RegisterComposite(new RprConstantComposite(Context, x, y, z, w));
        }

        public RprLerpValueComposite LerpValue(RprComposite a, RprComposite b, RprComposite weight)
        {
            return RegisterComposite(new RprLerpValueComposite(Context, a, b, weight));
        }

        public RprNormalizeComposite Normalize(RprComposite color, Aov aov)
        {
            // With Aov.NONE no AOV type is set on the new node.
            return RegisterComposite(new RprNormalizeComposite(Context, color, aov));
        }

        public RprGammaCorrectionComposite GammaCorrection(RprComposite color)
        {
            return RegisterComposite(new RprGammaCorrectionComposite(Context, color));
        }

        public RprSaturationComposite Saturation(RprComposite color, float saturation = 1.0f)
        {
            // The default saturation of 1 makes the node pass the colour through, clamped to 1.
            return RegisterComposite(new RprSaturationComposite(Context, color, saturation));
        }

        public RprFilterComposite Filter(Rif.ImageFilterType type, int order, IRprRenderer renderer, RprFilterCompositeQueue queue)
        {
            // The filter takes its context from the renderer and also adds itself to the given
            // queue, so it is held both here and in the queue.
            return RegisterComposite(new RprFilterComposite(type, order, renderer, queue));
        }

        /// <summary>
        /// Returns the same instance, typed as passed in, so callers can chain creation and
        /// registration.
        /// </summary>
        public T RegisterComposite<T>(T composite) where T : RprComposite
        {
            _composites.Add(composite);
            return composite;
        }
    }
}
