/*
 * Finds the machine's GPUs once per process by creating a temporary native context for each of
 * sixteen GPU slots in turn, reading each slot's device name and checking it against the
 * whitelist. The result is cached in a Lazy list that the other members read. From that list it
 * builds combined flag masks, checks whether a chosen mask touches only whitelisted devices, maps
 * a device type to its creation flag, and classifies the machine's devices for certification
 * messages. An exception during the first read is cached by the Lazy and thrown again on each
 * later access.
 */
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using IConfig = LANLETRA.ProRender.Framework.Config.IConfig;

namespace LANLETRA.ProRender.Engine.Core
{
    /// <summary>
    /// One discovered device: its type, its name as reported by the native API, the creation flag
    /// used to probe it, and whether that name passed the whitelist.
    /// </summary>
    public struct RprRenderDevice
    {
        public string Name { get; }
        public uint Flag { get; }
        public RenderDeviceType Type { get; }
        public bool IsWhiteListed { get; }

        public RprRenderDevice(RenderDeviceType renderType, string name, uint flag, bool isWhiteListed)
        {
            this.Name = name;
            this.Flag = flag;
            this.Type = renderType;
            this.IsWhiteListed = isWhiteListed;
        }

        /// <summary>
        /// Lets callers pass the enum flag, which is stored as its uint value.
        /// </summary>
        public RprRenderDevice(RenderDeviceType renderType, string name, Rpr.CreationFlags flag, bool isWhiteListed) :
            this(renderType, name, (uint)flag, isWhiteListed)
        {
        }
    }

    public class RprDevices
    {
        private static uint? allGPUsFlag;
        public static uint AllGPUsFlag
        {
            get
            {
                // flags only for GPU(s)
                if (allGPUsFlag == null)
                {
                    // The flags of all GPUs (typed GPU0..GPU15) together; 0 without a GPU, cached
                    // for the life of the process.
                    allGPUsFlag = RprDevices.RenderDevices.Where(rd => rd.Type >= RenderDeviceType.GPU0).Aggregate(0u, (flags, rd) => flags | rd.Flag);
                }

                return allGPUsFlag.Value;
            }
        }

        private static uint? allGPUsPlusCPUFlag;
        public static uint AllGPUsPlusCPUFlag
        {
            get
            {
                // flags for GPU(s) + CPU
                if (allGPUsPlusCPUFlag == null)
                {
                    // Adds the CPU bit to the GPU mask; it is also cached, so it reflects the
                    // device list as first read.
                    allGPUsPlusCPUFlag = AllGPUsFlag | (uint)Rpr.CreationFlags.ENABLE_CPU;
                }

                return allGPUsPlusCPUFlag.Value;
            }
        }

        /// <summary>
        /// Determines whether the machine has a white listed render device.
        /// </summary>
        public static bool HasWhiteListedRenderDevice => RenderDevices.Any(d => d.IsWhiteListed && d.Type != RenderDeviceType.CPU);

        // we want to create this once lazily for the machine execution and we don't expect it to change since it reads the cards upfront
        private static Lazy<IList<RprRenderDevice>> renderDevices = 
            new Lazy<IList<RprRenderDevice>>(ReadRenderDevices);
        /// <summary>
        /// First access runs ReadRenderDevices under Lazy's default thread-safe mode, so concurrent
        /// first callers wait for a single probe.
        /// </summary>
        private static IList<RprRenderDevice> RenderDevices => renderDevices.Value;

        public static IList<RprRenderDevice> GetRenderDevices(bool allowNonWhiteListed = true)
        {
            // The filtered case builds a new list on each call, while the unfiltered case returns
            // the cached list itself rather than a copy.
            if (!allowNonWhiteListed)
            {
                return RenderDevices.Where(rd => rd.IsWhiteListed).ToList();
            }
            else
            {
                return RenderDevices;
            }
        }

        public static RprRenderDevice GetRenderDevice(int index)
        {
            var devices = GetRenderDevices(true);
            // Indexes the full list, uncertified devices included; an index past the end throws
            // from the list indexer.
            return devices[index];
        }

        public static uint GetCreationFlags(IConfig config)
        {
            uint flags = config.Renderer.DeviceFlags;
            // Only the default value is replaced; any other mask, including one with several bits,
            // is returned unchanged, so GPU0|GPU1 stays GPU0|GPU1.
            if (flags == (uint)Rpr.CreationFlags.ENABLE_DEFAULT)
            {
                // no device configured, default to the first GPU
                return (uint)Rpr.CreationFlags.ENABLE_GPU0;
            }

            return flags;
        }

        public static bool AllWhiteListed(uint flags)
        {
            // Devices whose bit is not in flags pass automatically, so the result is false only
            // when a selected device is not whitelisted. Bits with no discovered device, such as
            // CPU, are ignored, and an empty device list gives true.
            return RenderDevices.All(d => ((d.Flag & flags) == 0) || (d.IsWhiteListed));
        }

        public static uint GetCreationFlags(RenderDeviceType device)
        {
            // The check only writes to the log; the flag for the type is still returned below.
            CheckRenderDevice(device);
            switch (device)
            {
                case RenderDeviceType.GPU:
                    return AllGPUsFlag;
                case RenderDeviceType.GPU_CPU:
                    return AllGPUsPlusCPUFlag;
                case RenderDeviceType.CPU:
                    return (uint)Rpr.CreationFlags.ENABLE_CPU;
                case RenderDeviceType.GPU0:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU0;
                case RenderDeviceType.GPU1:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU1;
                case RenderDeviceType.GPU2:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU2;
                case RenderDeviceType.GPU3:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU3;
                case RenderDeviceType.GPU4:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU4;
                case RenderDeviceType.GPU5:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU5;
                case RenderDeviceType.GPU6:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU6;
                case RenderDeviceType.GPU7:
                    return (uint)Rpr.CreationFlags.ENABLE_GPU7;
                default:
                    // GPU8 to GPU15 are derived by shifting the GPU8 flag by the type's offset, so
                    // GPU10 gives ENABLE_GPU8 shifted left by 2; any other unlisted value throws.
                    if (device >= RenderDeviceType.GPU8 && device <= RenderDeviceType.GPU15)
                        return (uint)Rpr.CreationFlags.ENABLE_GPU8 << (int)(device - RenderDeviceType.GPU8);
                    throw new NotSupportedException($"Unsupported RenderingType: {device}");
            }
        }

        private static IList<RprRenderDevice> ReadRenderDevices()
        {
            var renderDevices = new List<RprRenderDevice>();
            var plugin = System.IO.Path.Combine(
                IoUtilities.GetExecutingDirectory(), "Tahoe64.dll");

            // Registers the same plugin file as RprContext.Initialize; a -1 result fails the whole
            // device read.
            int id = Rpr.RegisterPlugin(plugin);
            if (id == -1)
            {
                throw new Exception($"\"Tahoe64.dll\" not registered by \"{plugin}\" path");
            }

            int[] pluginIds = { id };
            IntPtr tempContext = IntPtr.Zero;

            // Each slot pairs a device type with the flag that enables only that GPU and with the
            // info key that returns its name.
            var devices = new(RenderDeviceType RenderType,
                Rpr.CreationFlags CreationFlags, Rpr.ContextInfo ContextInfoParam)[]
            {
                (RenderDeviceType.GPU0, Rpr.CreationFlags.ENABLE_GPU0, Rpr.ContextInfo.GPU0_NAME),
                (RenderDeviceType.GPU1, Rpr.CreationFlags.ENABLE_GPU1, Rpr.ContextInfo.GPU1_NAME),
                (RenderDeviceType.GPU2, Rpr.CreationFlags.ENABLE_GPU2, Rpr.ContextInfo.GPU2_NAME),
                (RenderDeviceType.GPU3, Rpr.CreationFlags.ENABLE_GPU3, Rpr.ContextInfo.GPU3_NAME),
                (RenderDeviceType.GPU4, Rpr.CreationFlags.ENABLE_GPU4, Rpr.ContextInfo.GPU4_NAME),
                (RenderDeviceType.GPU5, Rpr.CreationFlags.ENABLE_GPU5, Rpr.ContextInfo.GPU5_NAME),
                (RenderDeviceType.GPU6, Rpr.CreationFlags.ENABLE_GPU6, Rpr.ContextInfo.GPU6_NAME),
                (RenderDeviceType.GPU7, Rpr.CreationFlags.ENABLE_GPU7, Rpr.ContextInfo.GPU7_NAME),
                (RenderDeviceType.GPU8, Rpr.CreationFlags.ENABLE_GPU8, Rpr.ContextInfo.GPU8_NAME),
                (RenderDeviceType.GPU9, Rpr.CreationFlags.ENABLE_GPU9, Rpr.ContextInfo.GPU9_NAME),
                (RenderDeviceType.GPU10, Rpr.CreationFlags.ENABLE_GPU10, Rpr.ContextInfo.GPU10_NAME),
                (RenderDeviceType.GPU11, Rpr.CreationFlags.ENABLE_GPU11, Rpr.ContextInfo.GPU11_NAME),
                (RenderDeviceType.GPU12, Rpr.CreationFlags.ENABLE_GPU12, Rpr.ContextInfo.GPU12_NAME),
                (RenderDeviceType.GPU13, Rpr.CreationFlags.ENABLE_GPU13, Rpr.ContextInfo.GPU13_NAME),
                (RenderDeviceType.GPU14, Rpr.CreationFlags.ENABLE_GPU14, Rpr.ContextInfo.GPU14_NAME),
                (RenderDeviceType.GPU15, Rpr.CreationFlags.ENABLE_GPU15, Rpr.ContextInfo.GPU15_NAME)
            };

            foreach (var device in devices)
            {
                try
                {
                    try
                    {
                        // Each probe creates a context with just this slot's GPU bit and uses the
                        // temp folder as its cache path.
                        Rpr.CreateContext(1061889, pluginIds, pluginIds.Length, device.CreationFlags, IntPtr.Zero,
                            System.IO.Path.GetTempPath(), out tempContext);
                    }
                    catch (RprException rprexp)
                    {
                        // break on first unsupported device - then no more cards installed
                        if (rprexp.Status == Rpr.Status.ERROR_UNSUPPORTED)
                        {
                            // The scan ends here, so slots after the first unsupported one are
                            // never probed. Any other status is rethrown with a message, which
                            // ends the whole read.
                            Rpr.ObjectDelete(ref tempContext);
                            break;
                        }
                        else
                        {
                            var message = $"Context creation failed reading render devices. Result is {rprexp.Status}";
                            throw new RprException(rprexp.Status, message);
                        }
                    }
                    // A fixed 1024-byte buffer receives the name, read as a null-terminated ANSI
                    // string. Slots whose name contains "no device found", in any case, are
                    // skipped rather than listed.
                    var paramPtr = Marshal.AllocHGlobal(1024);
                    try
                    {
                        long size;
                        Rpr.ContextGetInfo(tempContext, device.ContextInfoParam, 1024, paramPtr, out size);
                        string deviceName = Marshal.PtrToStringAnsi(paramPtr);
                        if (!deviceName.ToLowerInvariant().Contains("no device found"))
                        {
                            // An empty or whitespace name would make the whitelist check throw,
                            // which ends the whole read.
                            bool isWhiteListed = RprDeviceWhiteList.IsDeviceNameWhiteListed(deviceName);
                            Log.Info("Reading render device " + deviceName + ", white listed = " + isWhiteListed, true);
                            renderDevices.Add(new RprRenderDevice(device.RenderType, deviceName, device.CreationFlags, isWhiteListed));
                        }
                    }
                    finally
                    {
                        if (paramPtr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(paramPtr);
                        }
                        // Each probe context is deleted before the next slot is tried.
                        Rpr.ObjectDelete(ref tempContext);
                    }
                }
                finally
                {
                    // Also runs on the break and rethrow paths above.
                    Rpr.ObjectDelete(ref tempContext);
                }
            }

            return renderDevices;
        }

        private static void CheckRenderDevice(RenderDeviceType device)
        {
            // Logging only: a type with no discovered device produces a warning, otherwise the
            // names of the matching devices are logged.
            if (!RenderDevices.Any(rd => rd.Type == device))
            {
                Log.Warning("Unable to use user-configured render device.", true);
            }
            else
            {
                var devices = RenderDevices.Where(rd => rd.Type == device).ToList();
                Log.Info("Render device(s): " + string.Join(",", devices.Select(d => d.Name)), true);
            }
        }

        /// <summary>
        /// Checks which kinds of render devices (certified or not) the machine has.
        /// </summary>
        public static DeviceCheckResult RunDeviceCheck()
        {
            try
            {
                //check if any non white listed devices (GPUs only)
                var nw_devices_gpu = RenderDevices.Where(rd => !rd.IsWhiteListed && (rd.Type != RenderDeviceType.CPU)).ToArray();
                // There are three outcomes. Uncertified GPUs alongside certified ones give
                // HasUncertifiedDevice, and only uncertified ones give HasUncertifiedDeviceOnly.
                // No uncertified GPU gives HasCertifiedDeviceOnly, which also covers a machine
                // where no device was found at all.
                if (nw_devices_gpu.Any())
                {
                    //1 - have certified and uncertified gpus, uncertified used, show warning
                    //2 - no certified gpu, uncertified gpu used, show message and revert to cpu.
                    if (RenderDevices.Where(rd => rd.IsWhiteListed && (rd.Type != RenderDeviceType.CPU)).Any())
                        return DeviceCheckResult.HasUncertifiedDevice;
                    else
                        return DeviceCheckResult.HasUncertifiedDeviceOnly;
                }

                return DeviceCheckResult.HasCertifiedDeviceOnly;
            }
            catch (Exception err)
            {
                // Any exception, including one cached from the first device read, is logged and
                // reported as Error instead of escaping.
                Log.Error("Failed to run device check", err, true);
                return DeviceCheckResult.Error;
            }
        }
    }
}
