/*
 * Turns a float array into a native buffer and binds it, together with a UV input, to a
 * buffer-sampler material node. The data constructor stores the system, uploads the array through
 * the context and then sets the UV input.
 */
using static LANLETRA.ProRender.Engine.Core.Rpr;
using CoreInterface = LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

namespace LANLETRA.ProRender.Engine.Materials.Nodes
{
    public sealed class RprBufferSamplerNode : RprMaterialNode
    {
        RprMaterialSystem _system;

        public RprBufferSamplerNode(RprMaterialSystem system)
            : base(system, MaterialNodeType.BUFFER_SAMPLER)
        {
        }

        public RprBufferSamplerNode(RprMaterialSystem system, float[] inputData, RprValue inputUV)
            : this(system)
        {
            // This must be set before SetInputData, which reads _system.Context. The one-argument
            // constructor leaves the field unassigned.
            _system = system;

            SetInputData(inputData);
            SetInput(MaterialInput.UV, inputUV);
        }

        private unsafe void SetInputData(float[] data)
        {
            var desc = new BufferDesc();
            // The element count uses integer division by four, so a 10-float array gives 2
            // elements and the last two floats are not counted.
            desc.NbElement = (uint)data.Length / 4;
            desc.ElementType = ((uint)RPR_BUFFER_ELEMENT_TYPE.FLOAT32);
            desc.ElementChannelSize = 4; //width of elemnt in bytes

            System.IntPtr buffer;
            
            // The array is pinned only while the buffer is created. Taking &data[0] on an empty
            // array throws IndexOutOfRangeException.
            fixed(float* p = &data[0])
            {
                // create buffer
                CoreInterface.ContextCreateBuffer(
                    _system.Context.Ptr,
                    new System.IntPtr(&desc),
                    new System.IntPtr(p),
                    out buffer);
            }

            // create buffer descriptor
            CoreInterface.MaterialNodeSetInputBufferDataByKey(
                Ptr,
                MaterialInput.DATA,
                buffer);
        }
    }
}
