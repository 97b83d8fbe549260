/*
 * Checks that SceneData survives export and import, that shareable files carry only post effects
 * and filters, that bad paths raise the usual file exceptions, and that copies and equality keep
 * the settings. ChangedScene moves values away from their defaults across many sections and adds a
 * decal with a target, so a round trip that loses any of them fails equality. xUnit builds a new
 * instance for each test, so each test writes into its own temporary directory, which Dispose
 * deletes.
 */
using System;
using System.IO;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace LANLETRA.ProRender.Tests.Framework
{
    public class SceneDataTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps directories of concurrent or earlier runs apart.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fw-scene-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// The recursive delete also removes the files the tests wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private static SceneData ChangedScene()
        {
            var scene = new SceneData();
            scene.Resolution.Width = 1234;
            scene.Quality.MaxRayBounces = 7;
            scene.RenderCompletion.Type = CompletionType.Iterations;
            scene.RenderCompletion.PassLimit.LimitCount = 42;
            scene.RenderCompletion.AutoSave.Enabled = true;
            scene.RenderCompletion.AutoSave.AutoSavePath = "auto/shot.jpg";
            scene.RenderCompletion.AutoSave.ImageFormatInfo = new ImageFormatsInfo().GetFormatInfo(ImageFormat.Jpeg);
            scene.Environment.BackgroundType = BackgroundType.Gradient;
            scene.Environment.TopGradientColor = Color.Red;
            scene.Floor.Roughness = 0.25;
            scene.Animation.FramesPerSecond = 24;
            scene.Animation.FrameCompletion.Time = TimeSpan.FromSeconds(90);
            scene.Animation.Turntable.EndAngle = 180;
            scene.Lighting.EnvironmentMultiplier = 2;
            scene.Lighting.EmissiveMultiplier = 3;
            scene.FrameBuffers.Add(new FrameBufferData(FrameBufferType.Color, true));
            scene.FrameBuffers.Add(new FrameBufferData(FrameBufferType.Depth, false, false));
            scene.PostProcess.Bloom.Enabled = true;
            scene.Filters.ToneMapper.Exposure = 1.5f;
            var decal = new DecalData("logo.png", AssetLocation.ModelDirectory) { Width = 2, Height = 1 };
            decal.AddTarget("body1");
            decal.Targets[0].AddFace(5);
            decal.Targets[0].SetTransform(Matrix.Translation(1, 2, 3));
            scene.Decals.AddDecal(decal);
            return scene;
        }

        [Fact]
        public void ExportToFile_ImportFromFile_GivesEqualScene()
        {
            var scene = ChangedScene();
            var path = Path.Combine(_dir, "scene.settings");

            scene.ExportToFile(path, true);
            var read = SceneData.ImportFromFile(path);

            // Shows that the changes made a difference, so the equality of the read scene below
            // proves something.
            Assert.False(new SceneData().Equals(scene));
            Assert.True(read.Equals(scene));
            // Serializing the read scene with the same flag must reproduce the file text exactly.
            Assert.Equal(File.ReadAllText(path), read.Serialize(true));
            Assert.Equal("body1", read.Decals.Decals[0].Targets[0].Id);
        }

        [Fact]
        public void ImportShareable_ReplacesOnlyPostEffectsAndFilters()
        {
            var path = Path.Combine(_dir, "look.json");
            var source = ChangedScene();
            source.ExportShareable(path);

            var target = new SceneData();
            target.ImportShareable(path);

            Assert.True(target.PostProcess.Equals(source.PostProcess));
            Assert.True(target.Filters.Equals(source.Filters));
            // Resolution stays at the default although the source had width 1234, showing that
            // other sections are not copied.
            Assert.True(target.Resolution.Equals(new SceneData().Resolution));
        }

        [Fact]
        public void BadPaths_ThrowTheFileErrors()
        {
            Assert.Throws<FileNotFoundException>(() => SceneData.ImportFromFile(Path.Combine(_dir, "missing.settings")));
            // The missing "no" subdirectory is not created by ExportShareable, so writing fails.
            Assert.Throws<DirectoryNotFoundException>(() => new SceneData().ExportShareable(Path.Combine(_dir, "no", "look.json")));
        }

        [Fact]
        public void Copies_KeepEverySetting()
        {
            var scene = new SceneData();
            scene.RenderCompletion.AutoSave.AutoSaveLocation = AssetLocation.Absolute;
            Assert.Equal(AssetLocation.Absolute, scene.Copy().RenderCompletion.AutoSave.AutoSaveLocation);
            // The changed autosave location must count in RenderCompletion's equality, not only
            // survive Copy.
            Assert.False(scene.RenderCompletion.Equals(new SceneData().RenderCompletion));

            var body = new BodyStateData("b", "Body", "c") { MeshQuality = MeshQuality.High };
            // The copy constructor must carry MeshQuality and the identifiers so the copy equals
            // the original.
            Assert.True(new BodyStateData(body).Equals(body));
        }

        [Fact]
        public void NewEnvironment_HasWhiteToBlackGradient()
        {
            var environment = new EnvironmentData();

            Assert.Equal(Color.White, environment.TopGradientColor);
            Assert.Equal(Color.Black, environment.BottomGradientColor);
        }
    }
}
