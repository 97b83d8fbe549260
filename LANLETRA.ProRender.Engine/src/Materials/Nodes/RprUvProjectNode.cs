/*
 * Creates a UV_PROCEDURAL material node and sets its origin, z-axis, x-axis and threshold inputs.
 * Each setter passes a fixed input name and an RprValue to the base SetInput.
 */
namespace LANLETRA.ProRender.Engine.Materials.Nodes
{
    using LANLETRA.ProRender.Engine.Materials.Nodes.Values;

    public class RprUvProjectNode : RprMaterialNode
    {
        /// <summary>
        /// These input names are protected so that derived nodes can set the same inputs by name.
        /// </summary>
        protected const string Origin = "origin";

        protected const string ZAxis = "zaxis";

        protected const string XAxis = "xaxis";

        protected const string Threshold = "threshold";

        public RprUvProjectNode(RprMaterialSystem system) : base(system, Core.Rpr.MaterialNodeType.UV_PROCEDURAL) { }

        public void SetOrigin(RprValue value)
        {
            SetInput(Origin, value);
        }

        public void SetZAxis(RprValue value)
        {
            SetInput(ZAxis, value);
        }

        public void SetXAxis(RprValue value)
        {
            SetInput(XAxis, value);
        }

        public void SetThreshold(RprValue value)
        {
            SetInput(Threshold, value);
        }
    }
}
