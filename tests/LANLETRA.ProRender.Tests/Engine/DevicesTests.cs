/*
 * Checks device listing, the mapping from device choice to creation flags, name matching against
 * the certified list, and how a renderer's context reflects the chosen devices. RprDevices
 * supplies the static queries, and RendererRig builds a renderer for given flags so CPU and GPU
 * setups can be compared, including the fall-back when the configured GPU is absent.
 */
using System;
using LANLETRA.ProRender.Engine.Core;
using Xunit;

namespace LANLETRA.ProRender.Tests.Engine
{
    /// <summary>The stand-in has one GPU, "Stand-in GPU 0" (RPR_STANDIN_GPUS unset), and the CPU.</summary>
    public class DevicesTests
    {
        /// <summary>
        /// Flag values compared throughout; Gpu0 | Cpu enables both devices.
        /// </summary>
        private const uint Gpu0 = (uint)Rpr.CreationFlags.ENABLE_GPU0;
        private const uint Cpu = (uint)Rpr.CreationFlags.ENABLE_CPU;

        [Fact]
        public void GetRenderDevices_ListsTheGpu_AsUncertified()
        {
            var device = Assert.Single(RprDevices.GetRenderDevices());

            Assert.Equal("Stand-in GPU 0", device.Name);
            Assert.Equal(RenderDeviceType.GPU0, device.Type);
            Assert.Equal(Gpu0, device.Flag);
            Assert.False(device.IsWhiteListed);
            Assert.Empty(RprDevices.GetRenderDevices(false));
            Assert.False(RprDevices.HasWhiteListedRenderDevice);
            Assert.Equal(DeviceCheckResult.HasUncertifiedDeviceOnly, RprDevices.RunDeviceCheck());
            Assert.False(RprDevices.AllWhiteListed(Gpu0));
            // The CPU alone counts as certified, so a CPU-only flag set passes.
            Assert.True(RprDevices.AllWhiteListed(Cpu));
        }

        [Fact]
        public void GetCreationFlags_ForEachDeviceChoice()
        {
            Assert.Equal(Cpu, RprDevices.GetCreationFlags(RenderDeviceType.CPU));
            // GPU means the first GPU, and GPU_CPU combines it with the CPU.
            Assert.Equal(Gpu0, RprDevices.GetCreationFlags(RenderDeviceType.GPU));
            Assert.Equal(Gpu0 | Cpu, RprDevices.GetCreationFlags(RenderDeviceType.GPU_CPU));
            Assert.Equal((uint)Rpr.CreationFlags.ENABLE_GPU3, RprDevices.GetCreationFlags(RenderDeviceType.GPU3));
            Assert.Equal((uint)Rpr.CreationFlags.ENABLE_GPU9, RprDevices.GetCreationFlags(RenderDeviceType.GPU9));
            Assert.Equal((uint)Rpr.CreationFlags.ENABLE_GPU15, RprDevices.GetCreationFlags(RenderDeviceType.GPU15));
            // A type value with no mapping throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => RprDevices.GetCreationFlags((RenderDeviceType)0x13));

            // From the config: no device configured means the first GPU.
            var config = RendererRig.LoadConfig();
            config.Renderer.DeviceFlags = 0;
            Assert.Equal(Gpu0, RprDevices.GetCreationFlags(config));
            config.Renderer.DeviceFlags = Gpu0 | Cpu;
            // Non-zero flags are returned exactly as configured.
            Assert.Equal(Gpu0 | Cpu, RprDevices.GetCreationFlags(config));
        }

        [Fact]
        public void WhiteList_MatchesExactOrPartNames_InAnyCase()
        {
            // Matching ignores case, and a longer name that contains a listed entry also matches.
            Assert.True(RprDeviceWhiteList.IsDeviceNameWhiteListed("radeon (tm) pro duo"));
            Assert.True(RprDeviceWhiteList.IsDeviceNameWhiteListed("AMD Radeon RX 580 Series"));
            Assert.False(RprDeviceWhiteList.IsDeviceNameWhiteListed("Stand-in GPU 0"));
            // A whitespace-only name counts as missing and throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => RprDeviceWhiteList.IsDeviceNameWhiteListed(" "));
        }

        [Fact]
        public void Cpu_RendersWithoutDenoiser_Gpu_WithIt()
        {
            using (var cpu = new RendererRig(deviceFlags: Cpu))
            {
                Assert.True(cpu.Renderer.IsUsingCpu);
                // A CPU context runs with the denoiser off, no RIF context and a zero CL context
                // handle.
                Assert.False(cpu.Renderer.DenoiserEnabled);
                Assert.Null(cpu.Renderer.RifContext);
                Assert.True(cpu.Renderer.Context.IsDeviceEnabled(Cpu));
                Assert.False(cpu.Renderer.Context.IsDeviceEnabled(Gpu0));
                Assert.True(cpu.Renderer.Context.AllDevicesWhiteListed);
                Assert.Equal(IntPtr.Zero, cpu.Renderer.Context.GetCLContext());

                cpu.Renderer.Start();
                // Blocks until a render iteration has completed on the CPU.
                cpu.WaitFor<RenderIterationComplete>();
            }

            using (var gpu = new RendererRig())
            {
                Assert.False(gpu.Renderer.IsUsingCpu);
                Assert.True(gpu.Renderer.DenoiserEnabled);
                Assert.NotNull(gpu.Renderer.RifContext);
                Assert.True(gpu.Renderer.Context.IsDeviceEnabled(Gpu0));
                Assert.False(gpu.Renderer.Context.AllDevicesWhiteListed);
                Assert.NotEqual(IntPtr.Zero, gpu.Renderer.Context.GetCLContext());
            }
        }

        [Fact]
        public void AbsentGpu_FallsBackToGpu0_AndRewritesTheConfig()
        {
            // ENABLE_GPU2 names a GPU that is not present, so the context falls back to GPU0 and
            // GPU0 is written back into the rig's config.
            using (var rig = new RendererRig(deviceFlags: (uint)Rpr.CreationFlags.ENABLE_GPU2))
            {
                Assert.Equal(RprContextStatus.Ready, rig.Renderer.Context.Status);
                Assert.Equal(Gpu0, rig.Config.Renderer.DeviceFlags);
                Assert.True(rig.Renderer.Context.IsDeviceEnabled(Gpu0));
            }
        }
    }
}
