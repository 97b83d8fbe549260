/*
 * These tests build a small component tree by hand and then check the ModelData lookups by uid and
 * RprId. They also check that body trackers re-link decal targets through their heuristic, and
 * they check decal mapping, per-second motion and value equality. Bodies and faces must be linked
 * both ways, to their parent and inside it, before the model can find them.
 */
using System;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace LANLETRA.ProRender.Tests.Framework
{
    public class ModelDataTests
    {
        /// <summary>
        /// The links run both ways: the body gets its parent, each face gets its body and parent,
        /// and then the body is registered on the parent. The heuristic is stored in the tracker
        /// that UpdateBodyTracker matches against later.
        /// </summary>
        private static BodyData AddBody(ComponentData parent, string uid, string heuristic, params uint[] faceIds)
        {
            var body = new BodyData { Uid = uid, Name = uid, Parent = parent, Visible = true };
            body.SetTracker(new BodyTrackerData { PrimaryHeuristic = heuristic });
            foreach (var id in faceIds)
            {
                body.AddFace(new FaceData { RprId = id, Body = body, Parent = parent });
            }
            parent.AddBody(body);
            return body;
        }

        /// <summary>
        /// The root holds the frame body, with faces 1 and 2, and the child axle holds the wheel
        /// body, with face 3.
        /// </summary>
        private static ModelData Model(out BodyData wheel)
        {
            var root = new ComponentData { Uid = "root" };
            var axle = new ComponentData { Uid = "axle", Parent = root };
            root.AddChild(axle);
            AddBody(root, "frame", "f", 1, 2);
            wheel = AddBody(axle, "wheel", "w", 3);
            return new ModelData { Root = root };
        }

        [Fact]
        public void Lookups_FindComponentsBodiesAndFaces()
        {
            var model = Model(out var wheel);

            Assert.Equal("axle", model.GetComponentByUid("axle").Uid);
            Assert.Same(wheel, model.GetBodyByUid("wheel"));
            Assert.Same(wheel, model.GetBodyByRprId(3));
            Assert.Same(wheel.Faces[0], model.GetFaceByRprId(3));
            // No face has RprId 0, so the lookup yields null rather than throwing.
            Assert.Null(model.GetFaceByRprId(0));
            Assert.Null(model.GetBodyByUid("none"));
            // No component sets a transform, so the wheel's accumulated transform is the identity.
            Assert.Equal(Matrix.Identity, wheel.Transform);

            // A body whose uid changed is found again through its tracker's heuristic.
            var tracker = new BodyTrackerData { Uid = "old-wheel", ParentUid = "axle", PrimaryHeuristic = "w" };
            model.UpdateBodyTracker(tracker);
            Assert.Equal("wheel", tracker.Uid);
        }

        [Fact]
        public void UpdateBodyTrackers_FollowsBodiesOfEveryDecalTarget()
        {
            var model = Model(out _);
            var scene = new SceneData();
            var decal = new DecalData();
            decal.AddTarget("wheel");
            // This target names the axle component and carries a tracker whose uid "gone" matches
            // no body; only the heuristic "w" can lead back to the wheel.
            decal.AddTarget("axle", new BodyTrackerData { Uid = "gone", ParentUid = "axle", PrimaryHeuristic = "w" }, "Wheel", Matrix.Identity);
            scene.Decals.AddDecal(decal);
            // UpdateBodyTrackers reaches decals through the scene attached here, so the scene must
            // be added before the call.
            model.AddChildSceneData(scene);

            model.UpdateBodyTrackers();

            Assert.Equal("wheel", decal.Targets[0].Tracker.Uid);
            // The first target, added by id alone, gets its tracker filled with the wheel's uid.
            // The second target has its Id rewritten from "axle" to "wheel".
            Assert.Equal("wheel", decal.Targets[1].Id);
        }

        [Fact]
        public void DecalMapping_FollowsTheTargetTransform()
        {
            var decal = new DecalData { PositionX = 1, NormalZ = 1, Width = 1, Height = 1 };
            var target = new DecalTarget("axle", "wheel", new BodyTrackerData(), "Wheel", Matrix.Translation(0, 0, 1));

            // Position (1, 0, 0) plus the passed translation (0, 2, 1), minus the target's own (0,
            // 0, 1), gives the expected (1, 2, 0). Pure translations leave the normal on Z.
            var mapping = target.GetMapping(decal, Matrix.Translation(0, 2, 1));

            Assert.Equal(new Vector3(1f, 2f, 0f), mapping.Position);
            Assert.Equal(Vector3.ZAxis, mapping.Normal);
            Assert.Equal(new Vector3(-1f, 0f, 0f), mapping.Tangent);
            var uv = new DecalData { ProjectionType = DecalProjectionType.Uv, PositionX = 1 };
            // With UV projection, neither matrix shifts the position.
            Assert.Equal(new Vector3(1f, 0f, 0f), target.GetMapping(uv, Matrix.Translation(0, 2, 1)).Position);
        }

        [Fact]
        public void MotionData_GivesLinearAngularAndScaleMotionPerSecond()
        {
            // A displacement of 2 along X over 0.5 gives 4 per second. The 90° turn over 2 gives
            // π/4 radians per second about Y.
            var motion = new MotionData(0.5f, Matrix.Translation(1, 0, 0), Matrix.Translation(3, 0, 0));
            Assert.Equal(new Vector3(4f, 0f, 0f), motion.GetLinearMotion());

            var turn = new MotionData(2f, Matrix.Identity, Matrix.RotationByYGenerate(90));
            turn.GetAngluarMotion(out var axis, out var angle);
            Assert.Equal(1f, Math.Abs(axis.Y), 4);
            Assert.Equal(Math.PI / 4, Math.Abs(angle), 4);

            var grow = new MotionData(0.5f, Matrix.Identity, Matrix.Scaling(1.25, 1.25, 1.25));
            Assert.Equal(0.4f, grow.GetScaleMotion().X, 4);

            // A MotionData built from a single matrix reports no motion.
            Assert.False(new MotionData(Matrix.Translation(1, 0, 0)).HasMotion);
            Assert.Equal(Vector3.Zero, MotionData.Zero.GetLinearMotion());
        }

        [Fact]
        public void Equality_SeesEveryCompareField()
        {
            var floor = new FloorData();
            Assert.NotEqual(floor, new FloorData { Origin = new Vector3(0f, -1f, 0f) });
            // The default HasShadow therefore cannot be false.
            Assert.NotEqual(floor, new FloorData { HasShadow = false });

            var a = new MeshData(1, name: "m", vertices: new[] { 1f, 2f, 3f }, uvs: new[] { 0f, 1f });
            var b = new MeshData(1, name: "m", vertices: new[] { 1f, 2f, 3f }, uvs: new[] { 0f, 1f });
            // Separate but equal arrays compare and hash alike, so MeshData equality looks at
            // array contents.
            Assert.Equal(a, b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
        }
    }
}
