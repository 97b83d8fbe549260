/*
 * Drives the Decals panel's model on a kit started by Kit. Each DecalsModel call becomes an undo
 * step on CadKit.Commands, and the tests check the decal list both through the models and in
 * CadKit.Data's scene data. The second test adds a mesh for face 0 of the box body to the
 * renderer, renders with kit.Pixel and reads the shape's material. That shows a decal's targets
 * replacing that material and the final undo restoring it.
 */
using System.IO;
using System.Linq;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Localization;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Tests.Engine;
using Xunit;

namespace LANLETRA.ProRender.Tests.CADKit
{
    /// <summary>The Decals panel's jobs through the decal models of the started kit, on the kit's box body.</summary>
    [Collection("CadKit")]
    public class DecalJobTests
    {
        /// <summary>
        /// Ids as the models hold them.
        /// </summary>
        private static string[] Ids(DecalsModel decals) => decals.Decals.Select(d => d.Data.Id).ToArray();

        /// <summary>
        /// Ids as the scene data holds them, to see that models and scene stay in step.
        /// </summary>
        private static string[] SceneIds() => CadKit.Data.SceneData.Decals.Decals.Select(d => d.Id).ToArray();

        [Fact]
        public void NewRenameReorderDelete_EachUndone()
        {
            using (var kit = new Kit())
            {
                var decals = kit.Get<DecalsModel>();
                var logo = Path.Combine(kit.Dir, "my logo.png");
                decals.NewDecal(logo);
                decals.NewDecal(logo);
                // The id replaces the space with an underscore; a second decal from the same file
                // gets the suffix 2, and its name gets " 2".
                Assert.Equal(new[] { "my_logo", "my_logo2" }, Ids(decals));
                Assert.Equal(new[] { "my logo", "my logo 2" }, decals.Decals.Select(d => d.Name));
                // The image path is kept relative to the kit's folder, where the file lies.
                Assert.Equal("my logo.png", decals.Decals[0].ColorImagePath);

                decals["my_logo2"].Name = "Badge";
                decals["my_logo2"].MoveDown(); // towards the start of the list
                decals.MoveDecalDown("my_logo2"); // the first stays first
                // Only the first move changed the order, and it reached the scene data too.
                Assert.Equal(new[] { "my_logo2", "my_logo" }, SceneIds());

                // MoveDecalDown on the first decal left no step, so this undoes the real move
                // while the rename stays.
                CadKit.Commands.Undo();
                Assert.Equal(new[] { "my_logo", "my_logo2" }, Ids(decals));
                Assert.Equal(new[] { "my_logo", "my_logo2" }, SceneIds());
                Assert.Equal("Badge", decals["my_logo2"].Name);
                CadKit.Commands.Redo();
                // MoveDecalUp moves towards the end of the list.
                decals.MoveDecalUp("my_logo2");
                Assert.Equal(new[] { "my_logo", "my_logo2" }, SceneIds());
                // Undoing this move brings back the order of the redone one.
                CadKit.Commands.Undo();
                Assert.Equal(new[] { "my_logo2", "my_logo" }, SceneIds());

                decals.DeleteDecal("my_logo");
                Assert.Equal(new[] { "my_logo2" }, Ids(decals));
                CadKit.Commands.Undo();
                // The deleted decal comes back at its old place, second.
                Assert.Equal(new[] { "my_logo2", "my_logo" }, Ids(decals));
                CadKit.Commands.Undo(); // the move
                CadKit.Commands.Undo(); // the rename
                Assert.Equal("my logo 2", decals["my_logo2"].Name);
                // These two undo the two NewDecal calls, leaving no decals and no history.
                CadKit.Commands.Undo();
                CadKit.Commands.Undo();
                Assert.Empty(SceneIds());
                Assert.False(CadKit.Commands.CanUndo);
            }
        }

        [Fact]
        public void TargetsSizeImagesAndPosition_ReachTheBodysMaterial_AndAreEachUndone()
        {
            using (var kit = new Kit())
            {
                // The host's mesh of face 0 of the box body, a quad with its paint.
                CadKit.Renderer.Systems.Model.AddMesh(new MeshData(0, groupId: "box", vertices: new float[] { -1, -1, 0, 1, -1, 0, 1, 1, 0, -1, 1, 0 },
                    normals: new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, uvs: new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, indices: new[] { 0, 1, 2, 0, 2, 3 },
                    vertexCount: 4, faceCount: 2, transform: Matrix.Identity, material: new MaterialData { Id = "paint" }));
                var decals = kit.Get<DecalsModel>();
                var image = Path.Combine(kit.Dir, "logo.png");
                // Eight bytes are written so the image file exists for NewDecal and SetColorImage.
                File.WriteAllBytes(image, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                decals.NewDecal(image);
                var decal = decals["logo"];
                // Renders once so the renderer builds the shape of face 0.
                kit.Pixel();
                // The renderer object behind shape 0 of the "box" group; its material is compared
                // before and after the decal changes.
                var shape = RendererRig.StandIn<RprStandIn.ShapeObject>(CadKit.Renderer.Systems.Model.ShapeGroups["box"].GetShape(0).Ptr);
                var paint = shape.Material;

                // The first target fits the decal to it (face 0: size 2, ratio 2) and puts it at the hit point.
                decal.SelectTargetFace("box", 0, new Vector3(0, 0, 0.5f), Vector3.ZAxis, 2.0, false);
                Assert.Equal(new[] { 2.0, 1.0, 0.5 }, new[] { decal.Width, decal.Height, decal.Data.PositionZ });
                kit.Pixel();
                // With a target set, the render gives the shape a different material.
                Assert.NotSame(paint, shape.Material);
                // Removed and then undone, so face 0 stays the target.
                decal.RemoveTargetFace("box", 0);
                Assert.Equal("Remove Decal Target Face", Localize.Get(CadKit.Commands.UndoName, false)); // the menu's undo label
                CadKit.Commands.Undo();

                decal.SelectTargetBody("box", Vector3.Zero, Vector3.ZAxis, 2.0, false); // now the whole body
                Assert.False(decal.Data.Targets.Single().HasFaces);
                decal.Width = 4; // the ratio is locked
                Assert.Equal(2.0, decal.Height);
                // With the width at 4, a ratio of 0.5 makes the height 4 / 0.5 = 8.
                decal.SetAspectRatio(0.5);
                Assert.Equal(8.0, decal.Height);
                // The second argument, 1.0, sets the ratio, so the height follows the width back
                // to 4.
                decal.SetColorImage(image, 1.0);
                Assert.Equal(4.0, decal.Height);
                decal.SetMaskImage(Path.Combine(kit.Dir, "mask.png"));
                decal.SetBumpImage(Path.Combine(kit.Dir, "bump.png"));
                decal.SetPosition(new Vector3(0.5f, 0, 1), Vector3.ZAxis);
                // Fitting at 1.0 sets both sides to 2, while the X position of 0.5 from
                // SetPosition stays.
                decal.FitToObjects(1.0);
                Assert.Equal(new[] { 2.0, 2.0, 0.5 }, new[] { decal.Width, decal.Height, decal.Data.PositionX });
                decal.RemoveTargetBody("box");
                Assert.Empty(decal.Data.Targets);

                // Nine steps since the undone removal: body target, width, ratio, colour image,
                // mask, bump, position, fit and body removal.
                for (int step = 0; step < 9; step++)
                {
                    CadKit.Commands.Undo();
                }

                // Back at the face target: width 2, height 1, no X offset and no mask.
                Assert.Equal(new[] { 2.0, 1.0, 0.0 }, new[] { decal.Width, decal.Height, decal.Data.PositionX });
                Assert.Equal("", decal.MaskImagePath);
                Assert.True(decal.Data.Targets.Single().HasFace(0));
                // This undoes the face selection, the first decal step after NewDecal; with no
                // targets, the render gives the shape its own material back.
                CadKit.Commands.Undo();
                Assert.Empty(decal.Data.Targets);
                kit.Pixel();
                Assert.Same(paint, shape.Material);
            }
        }
    }
}
