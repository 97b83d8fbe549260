/*
 * Round-trips GlobalData through the current user's registry under a key unique to each test run,
 * and checks that Copy keeps every field. The static constructor points the shared config at that
 * key before any test runs.
 */
using System;
using System.IO;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using Microsoft.Win32;
using Xunit;

namespace LANLETRA.ProRender.Tests.Framework
{
    public class GlobalDataTests
    {
        /// <summary>
        /// A new GUID per run keeps the key apart from real settings and from other runs.
        /// </summary>
        private static readonly string Key = @"Software\LANLETRA\ProRender.Tests." + Guid.NewGuid().ToString("N");

        static GlobalDataTests()
        {
            var config = JsonConfig.CreateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProRenderConfig.json"));
            config.Product.RegistryKey = Key;
            GlobalData.Initialize(config);
        }

        private static GlobalData Changed() => new GlobalData
        {
            RenderingType = RenderType.GPU_CPU,
            AllowUncertifiedDevices = true,
            ReportUncertifiedDevices = false,
            FirstPromptAllowingUncertifiedDevices = false,
            NotifyOnRenderCompletion = false,
            AutoSynchronize = false,
            InteractiveAASamples = 4,
            TraceOutputPath = "/tmp/trace-test",
            LatestVersionURL = "http://example.invalid/latest",
        };

        [Fact]
        public void WriteToRegistry_LoadFromRegistry_RoundTrips()
        {
            // Nothing has been written to the new key yet, so loading yields default values.
            Assert.Equal(new GlobalData(), GlobalData.LoadFromRegistry());
            var data = Changed();
            try
            {
                GlobalData.WriteToRegistry(data);
                var read = GlobalData.LoadFromRegistry();

                Assert.Equal(data, read);
                // GPU_CPU rendering counts as using the CPU.
                Assert.True(read.IsUsingCpu);
            }
            finally
            {
                // Removes the whole key; passing false stops the call from throwing if the key was
                // never created.
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }

        [Fact]
        public void Copy_KeepsEverySetting()
        {
            var data = Changed();

            Assert.Equal(data, data.Copy());
        }
    }
}
