/*
 * Tests how the engine chooses, builds and attaches materials, acting as a host through a helper
 * class. The helper adds a one-triangle mesh and sets its material in the same model batch, then
 * renders once. It reads values back through the Rpr Get calls, each queried twice: once for the
 * size and once for the bytes. Inputs and ContextParameter walk a node's or context's indexed
 * entries and decode each value by its reported parameter type, and TempFolder gives each test its
 * own files, deleted on dispose. The tests cover uber materials with a texture chain, XML
 * templates with later-declared connections and brightness bindings, toon and AxF materials, a
 * missing template and per-Id caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials;
using LANLETRA.ProRender.Engine.Materials.Axf;
using LANLETRA.ProRender.Engine.Materials.Xml;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;
using static LANLETRA.ProRender.Engine.Core.RprStandIn;

namespace LANLETRA.ProRender.Tests.Engine
{
    /// <summary>
    /// What the tests do as a host and read back: a triangle added through the model with its
    /// material set in the same batch, one refresh; node inputs, images, shape transforms and
    /// context parameters read back through the API's Get calls.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// Matches every Get call: buffer capacity, buffer pointer and the byte count the call
        /// reports back.
        /// </summary>
        private delegate void InfoCall(long size, IntPtr data, out long sizeRet);

        /// <summary>
        /// The shape returned is shape 0 of the group named groupId, after the batch has been
        /// applied by one immediate render.
        /// </summary>
        public static RprShape AddMesh(RendererRig rig, string groupId, MaterialData material, MeshDataType type = MeshDataType.BaseMesh)
        {
            var model = rig.Renderer.Systems.Model;
            model.BeginUpdate();
            // One triangle at (0,0,0), (1,0,0) and (0,1,0), with all three normals along +z and
            // indices 0,1,2.
            model.AddMesh(new MeshData(0, 0, groupId, groupId, type, null, false,
                new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 },
                new float[] { 0, 0, 1, 0, 0, 1 }, new[] { 0, 1, 2 }, 0, 3, 1, 1, Matrix.Identity));
            // Setting the material inside the same BeginUpdate/EndUpdate batch as the mesh is the
            // path these tests exercise.
            model.SetShapeMaterial(groupId, 0, material);
            model.EndUpdate();
            rig.Renderer.RenderImmediate(true);
            return model.GetShapeGroup(groupId).GetShape(0);
        }

        /// <summary>The material the systems hold for data, taken under the render lock.</summary>
        public static RprMaterial Material(RendererRig rig, MaterialData data)
        {
            // The render lock keeps the lookup from running alongside the renderer.
            lock (rig.Renderer.RenderLock)
            {
                // Same Id gives the same object with its Data replaced (see the Materials test);
                // an empty Id gives null.
                return rig.Renderer.Systems.Materials.GetMaterial(data);
            }
        }

        /// <summary>A node's inputs by name: float[4], uint, or the handle of a node or image.</summary>
        public static Dictionary<string, object> Inputs(IntPtr node)
        {
            // The input count comes back as an 8-byte integer.
            long count = BitConverter.ToInt64(Read((long s, IntPtr d, out long r) => Rpr.MaterialNodeGetInfo(node, Rpr.MaterialNodeInfo.INPUT_COUNT, s, d, out r)), 0);
            var inputs = new Dictionary<string, object>();
            for (int i = 0; i < count; i++)
            {
                int index = i;
                var name = Read((long s, IntPtr d, out long r) => Rpr.MaterialNodeGetInputInfo(node, index, Rpr.MaterialNodeInput.NAME_STRING, s, d, out r));
                var type = Read((long s, IntPtr d, out long r) => Rpr.MaterialNodeGetInputInfo(node, index, Rpr.MaterialNodeInput.TYPE, s, d, out r));
                var value = Read((long s, IntPtr d, out long r) => Rpr.MaterialNodeGetInputInfo(node, index, Rpr.MaterialNodeInput.VALUE, s, d, out r));
                // Names and strings come back NUL-terminated, so the trailing zeros are trimmed.
                // The type is a 4-byte code that picks the decoding in Value.
                inputs[Encoding.ASCII.GetString(name).TrimEnd('\0')] = Value((Rpr.ParameterType)BitConverter.ToUInt32(type, 0), value);
            }

            return inputs;
        }

        /// <summary>A context parameter by name (null when it was never set).</summary>
        public static object ContextParameter(IntPtr context, string name)
        {
            long count = BitConverter.ToInt64(Read((long s, IntPtr d, out long r) => Rpr.ContextGetInfo(context, Rpr.ContextInfo.PARAMETER_COUNT, s, d, out r)), 0);
            // A linear scan by name; when no entry matches, the loop ends and null is returned.
            for (int i = 0; i < count; i++)
            {
                int index = i;
                var n = Read((long s, IntPtr d, out long r) => Rpr.ContextGetParameterInfo(context, index, Rpr.Parameter.NAME_STRING, s, d, out r));
                if (Encoding.ASCII.GetString(n).TrimEnd('\0') != name)
                    continue;
                var type = Read((long s, IntPtr d, out long r) => Rpr.ContextGetParameterInfo(context, index, Rpr.Parameter.TYPE, s, d, out r));
                return Value((Rpr.ParameterType)BitConverter.ToUInt32(type, 0), Read((long s, IntPtr d, out long r) => Rpr.ContextGetParameterInfo(context, index, Rpr.Parameter.VALUE, s, d, out r)));
            }

            return null;
        }

        public static unsafe Rpr.ImageDesc ImageDesc(IntPtr image)
        {
            // Pins the returned bytes and reinterprets them as the descriptor struct, so the call
            // must return at least that struct's size.
            fixed (byte* p = Read((long s, IntPtr d, out long r) => Rpr.ImageGetInfo(image, Rpr.ImageInfo.DESC, s, d, out r)))
                return *(Rpr.ImageDesc*)p;
        }

        /// <summary>
        /// DATA by default; any other ImageInfo key reads that field's raw bytes instead.
        /// </summary>
        public static byte[] ImageData(IntPtr image, Rpr.ImageInfo info = Rpr.ImageInfo.DATA) =>
            Read((long s, IntPtr d, out long r) => Rpr.ImageGetInfo(image, info, s, d, out r));

        public static float[] Floats(byte[] bytes)
        {
            // Four bytes per float: 16 bytes give 4 floats. The byte length is taken to be a
            // multiple of four.
            var values = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        public static float[] ShapeTransform(IntPtr shape) =>
            Floats(Read((long s, IntPtr d, out long r) => Rpr.ShapeGetInfo(shape, Rpr.ShapeInfo.TRANSFORM, s, d, out r)));

        public static float[] MeshVertices(IntPtr shape) =>
            Floats(Read((long s, IntPtr d, out long r) => Rpr.MeshGetInfo(shape, Rpr.Mesh.VERTEX_ARRAY, s, d, out r)));

        private static object Value(Rpr.ParameterType type, byte[] value)
        {
            switch (type)
            {
                case Rpr.ParameterType.FLOAT: return BitConverter.ToSingle(value, 0);
                case Rpr.ParameterType.UINT: return BitConverter.ToUInt32(value, 0);
                case Rpr.ParameterType.STRING: return Encoding.ASCII.GetString(value).TrimEnd('\0');
                case Rpr.ParameterType.NODE:
                case Rpr.ParameterType.IMAGE:
                // Node, image and buffer values are handles read as 64-bit pointers, so the result
                // can be passed back to Inputs or ImageDesc.
                case Rpr.ParameterType.BUFFER: return new IntPtr(BitConverter.ToInt64(value, 0));
                // Any other type is returned as a float array; that is how float4 inputs compare
                // with float[4] in the tests.
                default: return Floats(value);
            }
        }

        /// <summary>The size / data / size-returned pattern of the Get calls: size first, then the value.</summary>
        private static unsafe byte[] Read(InfoCall call)
        {
            // The first call passes no buffer and only reports the size needed; a size of zero
            // gives an empty array.
            call(0, IntPtr.Zero, out long size);
            var bytes = new byte[size];
            fixed (byte* p = bytes)
            {
                // The second call fills the pinned array, which stays fixed only inside this
                // block.
                call(size, (IntPtr)p, out size);
            }

            return bytes;
        }
    }

    /// <summary>A folder in the temp folder for the files a test hands the Engine.</summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Created at construction under a fresh Guid in "N" form, so parallel tests never share a
        /// folder.
        /// </summary>
        public readonly string Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"))).FullName;

        public string File(string name, string text)
        {
            var path = System.IO.Path.Combine(Path, name);
            // Overwrites any file of that name; returns the full path to hand the engine.
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A PNG as far as its header, which is what the renderer reads the size from.</summary>
        public string Png(string name, int width, int height)
        {
            var path = System.IO.Path.Combine(Path, name);
            var header = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0, 0, 0, 0, 0 };
            // Width goes big-endian into bytes 18–19 and height into 22–23. Only the low 16 bits
            // are written, so width 4 gives 0 and 4.
            header[18] = (byte)(width >> 8);
            header[19] = (byte)width;
            header[22] = (byte)(height >> 8);
            header[23] = (byte)height;
            System.IO.File.WriteAllBytes(path, header);
            return path;
        }

        /// <summary>
        /// Recursive, so every file the test wrote goes with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(Path, true);
    }

    public class MaterialTests
    {
        /// <summary>
        /// Paint's colour connects to Tint, and Tint's color1 connects to Glow, both declared after
        /// the node that names them. Glow's colour "255,0,51" is read back as (1, 0, 0.2, 1), since
        /// 51/255 = 0.2.
        /// </summary>
        private const string Template =
            "<material name=\"Paint\">" +
            // No node says applyTo, so the one named like the material is the surface shader.
            "<node name=\"Paint\" node_type=\"DIFFUSE\">" +
            "<param name=\"color\" type=\"connection\" value=\"Tint\"/>" +
            "<param name=\"roughness\" type=\"float\" value=\"0.25\"/>" +
            "</node>" +
            "<node name=\"Tint\" node_type=\"ARITHMETIC\">" +
            "<param name=\"op\" type=\"uint\" value=\"3\"/>" +
            "<param name=\"color1\" type=\"connection\" value=\"Glow\"/>" +
            "</node>" +
            "<node name=\"Glow\" node_type=\"ARITHMETIC\">" +
            "<param name=\"color1\" type=\"color\" value=\"255,0,51\"/>" +
            "</node>" +
            "</material>";

        /// <summary>
        /// Binds Tint.color0 to the material's DiffuseColor and Glow.color0 to the scene's
        /// EnvironmentBrightness. The XML test writes it as Paint_properties.xml beside Paint.xml.
        /// </summary>
        private const string Properties =
            "<properties>" +
            "<property node=\"Tint\" param=\"color0\" value=\"DiffuseColor\"/>" +
            "<property node=\"Glow\" param=\"color0\" value=\"EnvironmentBrightness\"/>" +
            "</properties>";

        [Fact]
        public void UberMaterial_OnAMesh_TakesItsDataAndDiffuseTexture()
        {
            using (var rig = new RendererRig())
            using (var temp = new TempFolder())
            {
                // No template or file path, so the plain data takes the uber path; the PNG gives
                // the texture a 4×2 size.
                var data = new MaterialData { Id = "wood", ReflectionWeight = 0.5f, DiffuseColorImage = new ImageData { Path = temp.Png("wood.png", 4, 2) } };
                var shape = Host.AddMesh(rig, "body", data);

                var material = Assert.IsType<RprUberMaterial>(Host.Material(rig, data));
                var uber = RendererRig.StandIn<ShapeObject>(shape.Ptr).UberMaterial;
                Assert.Equal(material.Ptr, uber.Handle);
                Assert.True(uber.Committed);
                // A single weight of 0.5 is spread over three channels, with 0 in the fourth.
                Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 0f }, uber.Parameters[Rprx.UberParameter.REFLECTION_WEIGHT].Value);

                // Diffuse colour: the multiplier node, fed the gamma-inverted texture of the file.
                var multiplier = ((MaterialNodeObject)uber.Parameters[Rprx.UberParameter.DIFFUSE_COLOR].Value).Handle;
                // The chain runs from the uber DIFFUSE_COLOR input to the multiplier, then through
                // its color0 to the gamma node, whose color1 is 2.2.
                var gamma = (IntPtr)Host.Inputs(multiplier)["color0"];
                Assert.Equal(new[] { 2.2f, 2.2f, 2.2f, 0f }, Host.Inputs(gamma)["color1"]);
                var texture = Host.Inputs((IntPtr)Host.Inputs(gamma)["color0"]);
                // The texture node's "data" input is the image handle, and its descriptor carries
                // the PNG header's 4×2.
                var desc = Host.ImageDesc((IntPtr)texture["data"]);
                Assert.Equal(new uint[] { 4, 2 }, new[] { desc.Width, desc.Height });

                // New geometry for the body rebuilds its mesh, which keeps the material.
                shape = Host.AddMesh(rig, "body", data, MeshDataType.BaseMeshUpdate);
                Assert.Equal(material.Ptr, RendererRig.StandIn<ShapeObject>(shape.Ptr).UberMaterial?.Handle);
            }
        }

        [Fact]
        public void XmlMaterial_FromATemplateFile_BuildsItsGraph_AndFollowsTheEnvironmentBrightness()
        {
            using (var rig = new RendererRig())
            using (var temp = new TempFolder())
            {
                // The properties file is written before the template is handed over.
                temp.File("Paint_properties.xml", Properties);
                var data = new MaterialData { Id = "paint", XmlTemplatePath = temp.File("Paint.xml", Template), DiffuseColor = new Color(0.2f, 0.4f, 0.6f) };
                var shape = Host.AddMesh(rig, "body", data);

                // A template path yields an XML material whose surface shader, not an uber
                // material, is attached to the shape.
                var material = Assert.IsType<RprXmlMaterial>(Host.Material(rig, data));
                var surface = material.SurfaceShader.Ptr;
                Assert.Equal(surface, RendererRig.StandIn<ShapeObject>(shape.Ptr).Material.Handle);
                var paint = Host.Inputs(surface);
                // A single float fills the first channel, and the others read as 1.
                Assert.Equal(new[] { 0.25f, 1f, 1f, 1f }, paint["roughness"]);

                // Both connections name nodes declared later: they are made once all nodes exist.
                var tint = Host.Inputs((IntPtr)paint["color"]);
                Assert.Equal(3u, tint["op"]);
                // Tint.color0 is a node whose color0 carries the material's DiffuseColor, (0.2,
                // 0.4, 0.6) with alpha 1.
                Assert.Equal(new[] { 0.2f, 0.4f, 0.6f, 1f }, Host.Inputs((IntPtr)tint["color0"])["color0"]);
                var glow = (IntPtr)tint["color1"];
                Assert.Equal(new[] { 1f, 0f, 0.2f, 1f }, Host.Inputs(glow)["color1"]);
                // Glow.color0 is bound to the brightness and starts at (1,1,1,0) before any
                // background event.
                Assert.Equal(new[] { 1f, 1f, 1f, 0f }, Host.Inputs(glow)["color0"]);

                rig.Events.Publish(new BackgroundDataChanged(new BackgroundData { EnvironmentBrightness = 2f }));
                rig.Renderer.RenderImmediate(true);

                // After brightness 2 and one render, the bound input reads (2,2,2,0).
                Assert.Equal(new[] { 2f, 2f, 2f, 0f }, Host.Inputs(glow)["color0"]);

                // A material made after the change starts at the scene's brightness.
                var later = Assert.IsType<RprXmlMaterial>(Host.Material(rig, new MaterialData { Id = "paint2", XmlTemplatePath = data.XmlTemplatePath }));
                var laterTint = Host.Inputs((IntPtr)Host.Inputs(later.SurfaceShader.Ptr)["color"]);
                // The new material takes the scene's current brightness of 2, not the initial 1.
                Assert.Equal(new[] { 2f, 2f, 2f, 0f }, Host.Inputs((IntPtr)laterTint["color1"])["color0"]);
            }
        }

        [Fact]
        public void ToonMaterial_NewDataOnAnAttachedShape_ReachesTheShape()
        {
            using (var rig = new RendererRig())
            {
                var shape = Host.AddMesh(rig, "body", new MaterialData { Id = "plain" });
                lock (rig.Renderer.RenderLock)
                {
                    // Built and changed under the render lock, outside the model's batch.
                    var toon = new RprToonShadedMaterial(rig.Renderer.Systems.Materials.System, new MaterialData { DiffuseColor = Color.Red });
                    toon.AttachToShape(shape);
                    toon.SetFromData(new MaterialData { DiffuseColor = Color.Blue, Ramp = 2 });
                    // After SetFromData the shape must carry the current surface shader, not one
                    // from the first data.
                    Assert.Equal(toon.SurfaceShader.Ptr, RendererRig.StandIn<ShapeObject>(shape.Ptr).Material.Handle);
                }
            }
        }

        [Fact]
        public void XmlMaterial_WhoseTemplateIsMissing_LeavesTheShapeWithoutMaterial()
        {
            using (var rig = new RendererRig())
            {
                var shape = Host.AddMesh(rig, "body", new MaterialData { Id = "plain" });
                var standIn = RendererRig.StandIn<ShapeObject>(shape.Ptr);
                // The plain material first attaches as an uber material.
                Assert.NotNull(standIn.UberMaterial);

                // A fresh Guid name, so the template file does not exist.
                var data = new MaterialData { Id = "lost", XmlTemplatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml") };
                var model = rig.Renderer.Systems.Model;
                model.SetShapeMaterial("body", 0, data);
                rig.Renderer.RenderImmediate(true);

                Assert.Null(Assert.IsType<RprXmlMaterial>(Host.Material(rig, data)).SurfaceShader);
                // Both the uber material and the plain material are cleared from the shape, so
                // nothing attached remains.
                Assert.Null(standIn.UberMaterial);
                Assert.Null(standIn.Material);
            }
        }

        [Fact]
        public void AxfMaterial_TakesTheGraphOfTheConverter_OneConversionPerFile()
        {
            using (var rig = new RendererRig())
            using (var temp = new TempFolder())
            {
                // The file only needs to exist; its contents are the text "AxF".
                var file = temp.File("Gloss.axf", "AxF");
                var data = new MaterialData { Id = "gloss", FilePath = file, FileType = MaterialFileType.AxF };
                var shape = Host.AddMesh(rig, "body", data);

                var material = Assert.IsType<RprAxfMaterial>(Host.Material(rig, data));
                Assert.Equal(MaterialType.Svbrdf, material.Type);
                Assert.Equal(material.SurfaceShader.Ptr, RendererRig.StandIn<ShapeObject>(shape.Ptr).Material.Handle);
                // The shader's colour input reads (0.5, 0.5, 0.5, 1).
                Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 1f }, Host.Inputs(material.SurfaceShader.Ptr)["color"]);

                var again = Assert.IsType<RprAxfMaterial>(Host.Material(rig, new MaterialData { Id = "gloss2", FilePath = file, FileType = MaterialFileType.AxF }));
                Assert.NotSame(material, again);
                // A second Id on the same file gives a new material but the same Xml object, so
                // the file is converted once.
                Assert.Same(material.Xml, again.Xml);
            }
        }

        [Fact]
        public void Materials_AreKeptPerId_AndAnIdNeedsItsKind()
        {
            using (var rig = new RendererRig())
            {
                var red = Host.Material(rig, new MaterialData { Id = "a", DiffuseColor = Color.Red });
                var blue = new MaterialData { Id = "a", DiffuseColor = Color.Blue };
                Assert.Same(red, Host.Material(rig, blue));
                // The cached material now holds the latest data passed under its Id.
                Assert.Same(blue, red.Data);

                // An empty Id gives no material.
                Assert.Null(Host.Material(rig, new MaterialData { Id = "" }));

                // An AxF file under the Id of a template material gives no material.
                var xml = Host.Material(rig, new MaterialData { Id = "c", XmlTemplatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml") });
                Assert.IsType<RprXmlMaterial>(xml);
                // Id "c" already holds an XML material, so AxF data under the same Id returns null
                // rather than a second kind.
                Assert.Null(Host.Material(rig, new MaterialData { Id = "c", FilePath = "x.axf", FileType = MaterialFileType.AxF }));
            }
        }
    }
}
