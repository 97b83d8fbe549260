/*
 * Checks how decal, post-effect, filter, quality and clipping data reach the renderer. Decal tests
 * add a mesh through Host, publish DecalsData aimed at its group, and inspect the material node
 * graph that then replaces the body material; Host.Inputs turns a node handle into its named
 * inputs. Context tests publish a message, render once through Publish, and read context
 * parameters or the post-effect list back. The filter test renders three passes on both a GPU and
 * a CPU context and reads one output pixel each time.
 */
using System;
using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials.Decals;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;
using static LANLETRA.ProRender.Engine.Core.RprStandIn;

namespace LANLETRA.ProRender.Tests.Engine
{
    public class DecalEffectTests
    {
        /// <summary>
        /// A published message takes effect only after a render, so each publish here is followed
        /// by one immediate pass.
        /// </summary>
        private static void Publish(RendererRig rig, object message)
        {
            rig.Events.Publish(message);
            rig.Renderer.RenderImmediate(true);
        }

        /// <summary>Publishes one decal on the whole body and returns the material the shape then has.</summary>
        private static RprDecalMaterial ApplyDecal(RendererRig rig, RprShape shape, MaterialData bodyMaterial, DecalData decal)
        {
            // The decal is aimed at the shape by group id before publishing, so the material
            // lookup afterwards sees it.
            decal.AddTarget(shape.GroupId);
            Publish(rig, new DecalsDataChanged(new DecalsData { Decals = { decal } }));

            // The lookup runs under RenderLock so it cannot overlap a render holding the same
            // lock; the as-cast yields null if the material is not a decal material.
            lock (rig.Renderer.RenderLock)
            {
                return rig.Renderer.Systems.Materials.GetMaterial(bodyMaterial, shape) as RprDecalMaterial;
            }
        }

        /// <summary>The decal's colour texture: the blend weight is opacity times the texture's alpha.</summary>
        private static IntPtr ColorImage(IntPtr blend)
        {
            // Walks the node graph. The blend's weight input leads to the opacity node, whose
            // color1 is the alpha node; that node's color0 is the image texture, whose data input
            // is the image handle returned.
            var opacity = Host.Inputs((IntPtr)Host.Inputs(blend)["weight"]);
            var alpha = Host.Inputs((IntPtr)opacity["color1"]);
            return (IntPtr)Host.Inputs((IntPtr)alpha["color0"])["data"];
        }

        [Fact]
        public void Decal_OnABody_BlendsItsImageOverTheBodyMaterial()
        {
            using (var rig = new RendererRig())
            using (var temp = new TempFolder())
            {
                var paint = new MaterialData { Id = "paint" };
                var shape = Host.AddMesh(rig, "body", paint);
                // An 8x4 PNG written to the temporary folder, placed as a 2 by 1 decal facing +Z
                // at opacity 0.75.
                var decal = new DecalData(temp.Png("logo.png", 8, 4), AssetLocation.Absolute) { Width = 2, Height = 1, NormalZ = 1, Opacity = 0.75 };

                var material = ApplyDecal(rig, shape, paint, decal);

                Assert.True(material.IsValid);
                var standIn = RendererRig.StandIn<ShapeObject>(shape.Ptr);
                // The decal result is set as a plain material, so the shape has no uber material
                // and its material handle is the blend's surface shader.
                Assert.Null(standIn.UberMaterial);
                Assert.Equal(material.SurfaceShader.Ptr, standIn.Material.Handle);

                var blend = Host.Inputs(material.SurfaceShader.Ptr);
                // The blend's color0 is the body's own paint material, so the decal is blended
                // over it.
                Assert.Equal(Host.Material(rig, paint).Ptr, blend["color0"]);
                // The weight node's color0 carries opacity 0.75 in RGB and 1 in alpha.
                Assert.Equal(new[] { 0.75f, 0.75f, 0.75f, 1f }, Host.Inputs((IntPtr)blend["weight"])["color0"]);
                var image = ColorImage(material.SurfaceShader.Ptr);
                Assert.Equal(new uint[] { 8, 4 }, new[] { Host.ImageDesc(image).Width, Host.ImageDesc(image).Height });
                // The wrap mode is read back as raw bytes and turned into a uint to compare with
                // CLAMP_TO_BORDER.
                Assert.Equal((uint)Rpr.ImageWrapType.CLAMP_TO_BORDER, BitConverter.ToUInt32(Host.ImageData(image, Rpr.ImageInfo.WRAP), 0));
            }
        }

        [Fact]
        public void Decal_WithOnlyAMaterial_LaysThatMaterialOverTheBody()
        {
            using (var rig = new RendererRig())
            {
                var paint = new MaterialData { Id = "paint" };
                var shape = Host.AddMesh(rig, "body", paint);
                var gold = new MaterialData { Id = "gold", DiffuseColor = new Color(1f, 0.8f, 0f) };

                // Only a material is given and no image, so gold becomes the blend's color1.
                var material = ApplyDecal(rig, shape, paint, new DecalData { Width = 2, Height = 1, NormalZ = 1, Opacity = 1, Material = gold });

                Assert.NotNull(material);
                Assert.True(material.IsValid);
                var blend = Host.Inputs(material.SurfaceShader.Ptr);
                Assert.Equal(Host.Material(rig, paint).Ptr, blend["color0"]);
                Assert.Equal(Host.Material(rig, gold).Ptr, blend["color1"]);
                // A 1x1 white image stands in for the missing colour image.
                Assert.Equal(new byte[] { 255, 255, 255, 255 }, Host.ImageData(ColorImage(material.SurfaceShader.Ptr)));
            }
        }

        [Fact]
        public void PostEffects_SetToneMappingWhiteBalanceAndGamma_OnTheContext()
        {
            using (var rig = new RendererRig())
            {
                var context = rig.Renderer.Context.Ptr;
                var data = new PostEffectsData();
                data.ToneMapping.Type = ToneMappingType.Reinhard;
                data.ToneMapping.Reinhard.Burn = 2;
                data.ToneMapping.Reinhard.PreScale = 0.5;
                data.WhiteBalance.Enabled = true;
                data.WhiteBalance.ColorSpace = ColorSpace.AdobeRgb;
                data.WhiteBalance.ColorTemperature = 5000;
                data.GammaCorrection.DisplayGamma = 2.2;
                Publish(rig, new PostEffectsDataChanged(data));

                // The tone-mapping type is compared as the raw uint the context stores, while the
                // Reinhard burn and prescale arrive as floats, 2 and 0.5.
                Assert.Equal(5u, Host.ContextParameter(context, "tonemapping.type"));
                Assert.Equal(2f, Host.ContextParameter(context, "tonemapping.reinhard02.burn"));
                Assert.Equal(0.5f, Host.ContextParameter(context, "tonemapping.reinhard02.prescale"));
                Assert.Equal(2.2f, Host.ContextParameter(context, "displaygamma"));
                var effects = RendererRig.StandIn<ContextObject>(context).PostEffects;
                // Tone map, white balance and gamma follow normalization in this order, and
                // effects[2] below relies on that order to reach white balance.
                Assert.Equal(new[] { Rpr.PostEffectType.NORMALIZATION, Rpr.PostEffectType.TONE_MAP, Rpr.PostEffectType.WHITE_BALANCE, Rpr.PostEffectType.GAMMA_CORRECTION }, effects.Select(e => e.Type).ToArray());
                var whiteBalance = effects[2].Parameters;
                Assert.Equal((uint)Rpr.ColorSpace.ADOBE_RGB, whiteBalance.GetUint("colorspace", 0));
                Assert.Equal(5000f, whiteBalance.GetFloat("colortemp", 0));

                // Switched off again: only normalization and gamma stay, and a gamma of exactly 1 is
                // sent as 1.0001.
                var off = data.Copy();
                off.ToneMapping.Type = ToneMappingType.None;
                off.WhiteBalance.Enabled = false;
                off.GammaCorrection.DisplayGamma = 1;
                Publish(rig, new PostEffectsDataChanged(off));

                Assert.Equal(0u, Host.ContextParameter(context, "tonemapping.type"));
                // effects was fetched before the second publish and is not read again, so this
                // passes only if the context object updates that same list.
                Assert.Equal(new[] { Rpr.PostEffectType.NORMALIZATION, Rpr.PostEffectType.GAMMA_CORRECTION }, effects.Select(e => e.Type).ToArray());
                Assert.Equal(1.0001f, Host.ContextParameter(context, "displaygamma"));
            }
        }

        [Fact]
        public void Filters_ToneMapDenoiseAndBloom_TheOutput_BloomFromThirdPass()
        {
            var filters = new FiltersData();
            filters.Bloom.Enabled = true;
            filters.Bloom.Threshold = 0.5;
            filters.Bloom.Weight = 1;
            filters.Denoiser.State = DenoiserType.AI;
            // Renders one pass, then reads pixel (0,0) of the composite named output inside
            // Acquire and copies it out through the captured local.
            Color Output(RendererRig rig)
            {
                rig.Renderer.RenderImmediate(true);
                var color = default(Color);
                rig.Renderer.Systems.FrameBuffers.Acquire(a => color = a.GetCompositeData128("output").GetColor(0, 0));
                return color;
            }
            // Adds these frame-buffer types to the scene data the rig is created with.
            Action<SceneData> setup = s =>
            {
                foreach (var type in new[] { FrameBufferType.Background, FrameBufferType.Opacity, FrameBufferType.ShadowCatcher, FrameBufferType.ReflectionCatcher, FrameBufferType.BackgroundPrepass, FrameBufferType.OutputComposite })
                    s.FrameBuffers.Add(new FrameBufferData(type));
            };
            // Runs once on a GPU context and once on a context created with ENABLE_CPU.
            foreach (var cpu in new[] { false, true })
            using (var rig = new RendererRig(setup, cpu ? (uint)Rpr.CreationFlags.ENABLE_CPU : 0))
            {
                rig.Events.Publish(new BackgroundDataChanged(new BackgroundData { BackgroundType = BackgroundType.Color, TopGradientColor = new Color(0.8f, 0.4f, 0.2f) }));
                rig.Events.Publish(new FiltersDataChanged(filters));

                // The first pass's pixel is discarded; comparisons start from the second pass.
                Output(rig);
                Assert.Equal(0.8f, Output(rig).r, 4);
                // Third pass: red, above the 0.5 threshold, gains 1 x (0.8 - 0.5), except on the
                // CPU, which has no filter context, so the output stays unfiltered.
                var bloomed = Output(rig);
                // With red at 0.8 the GPU expects 0.8 + 0.3 = 1.1, and green and blue, under the
                // threshold, stay as they are; every value is rounded to 4 places before
                // comparing.
                Assert.Equal(cpu ? new[] { 0.8f, 0.4f, 0.2f } : new[] { 1.1f, 0.4f, 0.2f }, new[] { bloomed.r, bloomed.g, bloomed.b }.Select(v => (float)Math.Round(v, 4)));
            }
        }

        [Fact]
        public void Quality_AndClipping_ReachTheContext()
        {
            using (var rig = new RendererRig())
            {
                var context = rig.Renderer.Context.Ptr;
                // MaxRayBounces reaches the context as maxRecursion.
                Publish(rig, new QualityDataChanged(new QualityData { MaxRayBounces = 12 }));
                Assert.Equal(12u, Host.ContextParameter(context, "maxRecursion"));

                // Interactive passes take at most 8 bounces.
                rig.Renderer.SetInteractiveMode(RprInteractiveController.Mode.Manual);
                // Manual mode lets the test turn interactive passes on and off itself, and each
                // switch takes effect with the next render.
                rig.Renderer.SetInteractive(true);
                rig.Renderer.RenderImmediate(true);
                Assert.Equal(8u, Host.ContextParameter(context, "maxRecursion"));
                // Leaving interactive mode restores the full 12 bounces.
                rig.Renderer.SetInteractive(false);
                rig.Renderer.RenderImmediate(true);
                Assert.Equal(12u, Host.ContextParameter(context, "maxRecursion"));

                // The first plane is sent as its unit normal and distance; no plane turns clipping off.
                var clipping = new ClippingData();
                // Normal (0,2,0) normalizes to (0,1,0); the distance is minus its dot product with
                // the position (0,3,0), which gives -3.
                clipping.AddPlane(new ClippingPlaneData { Position = new Vector3(0, 3, 0), Normal = new Vector3(0, 2, 0) });
                Publish(rig, new ClippingDataChanged(clipping));
                Assert.Equal(new[] { 0f, 1f, 0f, -3f }, Host.ContextParameter(context, "clippingplane"));

                Publish(rig, new ClippingDataChanged(new ClippingData()));
                // An empty ClippingData sends four zeros.
                Assert.Equal(new float[4], Host.ContextParameter(context, "clippingplane"));
            }
        }
    }
}
