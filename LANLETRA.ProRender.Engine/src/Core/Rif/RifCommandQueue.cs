using LANLETRA.ProRender.Engine.Images;
using System;


namespace LANLETRA.ProRender.Engine.Core.Rif
{
    /// <summary>
    /// The queue keeps its context because execution needs both handles; the context must stay
    /// alive for as long as the queue is used.
    /// </summary>
    public class RifCommandQueue : RifObject
    {
        private RifContext Context { get; set; }

        public RifCommandQueue(RifContext context)
        {
            this.Context = context;

            Rif.CreateCommandQueue(context.Ptr, out _ptr);
        }

        public void AttachImageFilter(RifFilter filter, RifImage inputImage, RifImage outputImage)
        {
            Rif.CommandQueueAttachImageFilter(Ptr, filter.Ptr, inputImage.Ptr, outputImage.Ptr);
        }

        public void DettachImageFilter(RifFilter filter)
        {
            Rif.CommandQueueDetachImageFilter(Ptr, filter.Ptr);
        }


        /// <summary>
        /// A null callback is passed as a null function pointer. User data and timing pointers are
        /// always zero, so no timing is gathered.
        /// </summary>
        public void Execute(Rif.Callback callback = null)
        {
            Rif.ContextExecuteCommandQueue(Context.Ptr, Ptr, callback, IntPtr.Zero, IntPtr.Zero);
        }


        ///
        ///  Make sure that all supplied commands are finished executing.
        ///
        public void Synchronize()
        {
            Rif.SyncronizeQueue(Ptr);
        }


        ///
        ///  Make sure that all supplied commands are being executed now. Does not wait for execution to finish 
        ///
        public void Flush()
        {
            Rif.FlushQueue(Ptr);
        }
    }
}
