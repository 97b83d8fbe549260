/*
 * Base for materials built from node graphs. On attach it binds its surface shader, volume shader
 * and displacement node to the native shape, and on detach it clears all three slots. It can also
 * plug its surface shader into an input of another node. Setting the volume shader or displacement
 * node later pushes the new node to every shape in _attachedShapes.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Engine.Materials.Nodes;
using LANLETRA.ProRender.Engine.Materials.Nodes.Shaders;
using LANLETRA.ProRender.Engine.Shapes;
using System;

namespace LANLETRA.ProRender.Engine.Materials
{
    public abstract class RprNodeMaterial : RprMaterial
    {
        public RprNodeMaterial(RprMaterialSystem system)
            : base(system)
        {
        }

        public RprNodeMaterial(RprMaterialSystem system, RprImages images, Nodes.Values.RprValue uvSource = null)
            : base(system, images, uvSource)
        {
        }

        public override void AttachToShape(RprShape shape)
        {
            base.AttachToShape(shape);
            // A null shader or node is passed as IntPtr.Zero, leaving that slot of the shape
            // empty.
            Rpr.ShapeSetMaterial(shape.Ptr, SurfaceShader != null ? SurfaceShader.Ptr : IntPtr.Zero);
            Rpr.ShapeSetVolumeMaterial(shape.Ptr, VolumeShader != null ? VolumeShader.Ptr : IntPtr.Zero);
            Rpr.ShapeSetDisplacementMaterial(shape.Ptr, DisplacementNode != null ? DisplacementNode.Ptr : IntPtr.Zero);
        }

        public override void DetachFromShape(RprShape shape)
        {
            base.DetachFromShape(shape);
            // All three slots are cleared, whichever ones this material had set.
            Rpr.ShapeSetMaterial(shape.Ptr, IntPtr.Zero);
            Rpr.ShapeSetVolumeMaterial(shape.Ptr, IntPtr.Zero);
            Rpr.ShapeSetDisplacementMaterial(shape.Ptr, IntPtr.Zero);
        }

        public override void AttachToMaterialNode(RprMaterialNode node, string input = "color0")
        {
            node.SetInput(input, SurfaceShader);
        }

        public override void DetachFromMaterialNode(RprMaterialNode node, string input = "color0")
        {
            // Writes a clear value into the input, by default color0, instead of leaving the
            // surface shader connected.
            node.SetInput(input, new Nodes.Values.RprClearNodeValue());
        }

        protected void SetDisplacementNode(RprMaterialNode node)
        {
            // The field is updated first, so shapes attached later receive the new node through
            // AttachToShape.
            DisplacementNode = node;

            foreach (var shape in _attachedShapes)
            {
                shape.SetDisplacementMaterial(node);
            }
        }

        protected void SetVolumeShader(RprShader shader)
        {
            VolumeShader = shader;

            foreach (var shape in _attachedShapes)
            {
                shape.SetVolumeMaterial(shader);
            }
        }
    }
}
