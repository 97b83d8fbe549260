namespace LANLETRA.ProRender.Engine.Core
{
    using System;
    using LANLETRA.ProRender.Engine.FrameBuffers;
    using static Rif;

    /// <summary>
    /// Queue of filters run together on one context. The context is kept because execution needs
    /// both pointers.
    /// </summary>
    public class RifCommandQueue : RifObject
    {
        private readonly RifContext Context;

        public RifCommandQueue(RifContext context) { 
            Context = context;
            CreateCommandQueue(context.Ptr, out _ptr); 
        }

        /// <summary>
        /// Attaches a filter with its input and output images to the queue.
        /// </summary>
        /// <param name="colorDenoiseFilter"></param>
        /// <param name="colorImage"></param>
        /// <param name="denoiseColorImage"></param>
        public void AttachImageFilter(RifFilter colorDenoiseFilter, RifImage colorImage, RifImage denoiseColorImage) { 
            // Links a filter to its input and output images. All three must belong to the same
            // context.
            CommandQueueAttachImageFilter(Ptr, colorDenoiseFilter.Ptr, colorImage.Ptr, denoiseColorImage.Ptr); 
        }

        /// <summary>
        /// Removes the filter from the queue
        /// </summary>
        public void DettachImageFilter(RifFilter colorDenoiseFilter) {
            CommandQueueDetachImageFilter(Ptr, colorDenoiseFilter.Ptr);
        }

        /// <summary>
        /// Function assigns a queue of shader invocation tasks to compute resource and continues till all the operations planned 
        /// are exhausted
        /// </summary>
        public void ExecuteCommandQueue() {
           // Runs with no completion callback and no user data or timing pointers.
           ContextExecuteCommandQueue(Context.Ptr, Ptr, null, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
