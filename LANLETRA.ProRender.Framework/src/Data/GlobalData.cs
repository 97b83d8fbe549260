/*
 * Holds application-wide rendering settings (device choice, uncertified-device prompting, trace
 * output, notifications, interactive AA samples) and a per-instance cache path built from a static
 * path. Initialize must run before any instance is built, because the CachePath initializer reads
 * that static path during construction. The static helpers hand persistence to
 * GlobalDataSerialization. Copy, Equals, the operators and GetHashCode give value semantics over
 * the same set of settings.
 */
using LANLETRA.ProRender.Framework.Config;
using System;
using System.IO;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Holds data that is global for the entire application
    /// </summary>
    public class GlobalData : IEquatable<GlobalData>
    {
        #region Members
        /// <summary>
        /// Static, so all instances share it. Only Initialize sets it, and each constructor reads
        /// it once.
        /// </summary>
        private static string _shaderCachePath;

        /// <summary>
        /// Evaluated once per instance during construction, so the path is fixed at that moment.
        /// Path.Combine throws ArgumentNullException if Initialize has not yet set
        /// _shaderCachePath. A later Initialize call leaves existing instances unchanged.
        /// </summary>
        public string CachePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _shaderCachePath);

        public RenderType RenderingType;

        public bool AllowUncertifiedDevices;

        public GlobalData()
        {
            this.RenderingType = RenderType.GPU;
            this.AllowUncertifiedDevices = false;
            this.ReportUncertifiedDevices = true;
            this.FirstPromptAllowingUncertifiedDevices = true;
            // Defaults to a folder named RPRTrace under the current user's temp path.
            this.TraceOutputPath = GetDefaultTracePath();
            this.NotifyOnRenderCompletion = true;
            this.AutoSynchronize = true;
            this.InteractiveAASamples = 1;
            this.LatestVersionURL = "";
        }

        #endregion

        #region Properties

        public bool IsUsingCpu
        {
            // GPU alone yields false. Both pure CPU and the combined GPU_CPU mode count as using
            // the CPU.
            get { return (RenderingType == RenderType.CPU) || (RenderingType == RenderType.GPU_CPU); }
        }

        /// <summary>
        /// Whether or not to show the Uncertified device messages (Dialog box for individual messages and tooltips)
        /// </summary>
        public bool ReportUncertifiedDevices { get; set; }

        /// <summary>
        /// Whether or not we should ask for the preference on whether to use uncertified devices
        /// When user chooses an action, this value is automatically set to false
        /// When user chooses an action on first prompt, the "AllowUncertified" value is also set 
        /// Available in the Global data because this should only hold while running, it should ask us again if we run again
        /// </summary>
        public bool FirstPromptAllowingUncertifiedDevices { get; set; }

        public bool NotifyOnRenderCompletion { get; set; }

        public bool AutoSynchronize { get; set; }

        public uint InteractiveAASamples { get; set; }

        public string TraceOutputPath { get; set; }

        public string LatestVersionURL { get; set; }

        #endregion

        private static string GetDefaultTracePath()
        {
            return Path.Combine(Path.GetTempPath(), "RPRTrace");
        }

        #region Statics

        /// <summary>
        /// Serialization is initialized first, then the static cache path is stored. Call this
        /// before any constructor runs, including the construction done by Copy.
        /// </summary>
        public static void Initialize(IConfig config)
        {
            GlobalDataSerialization.Initialize(config);
            _shaderCachePath = config.Renderer.ShaderCachePath;
        }

        public static void WriteToRegistry(GlobalData data)
        {            
            new GlobalDataSerialization().Serialize(data);
        }

        public static GlobalData LoadFromRegistry()
        {
            return new GlobalDataSerialization().Deserialize();
        }

        #endregion
        
        #region Equality

        /// <summary>
        /// Copies this GlobalData object into a new object.
        /// </summary>
        /// <returns>The copy</returns>
        public GlobalData Copy()
        {
            // Goes through the constructor, so CachePath is recomputed from the current static
            // path rather than copied. If Initialize changed that path after the source was built,
            // the copy will not equal its source.
            return new GlobalData
            {
                RenderingType = this.RenderingType,
                AllowUncertifiedDevices = this.AllowUncertifiedDevices,
                ReportUncertifiedDevices = this.ReportUncertifiedDevices,
                FirstPromptAllowingUncertifiedDevices = this.FirstPromptAllowingUncertifiedDevices,
                TraceOutputPath = this.TraceOutputPath,
                NotifyOnRenderCompletion = this.NotifyOnRenderCompletion,
                AutoSynchronize = this.AutoSynchronize,
                InteractiveAASamples = this.InteractiveAASamples,
                LatestVersionURL = this.LatestVersionURL
            };
        }

        public override bool Equals(object obj)
        {
            // A null argument fails this test and falls through to base.Equals, the reference
            // comparison, which then returns false.
            if (obj is GlobalData)
            {
                return this.Equals((GlobalData)obj);
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public static bool operator ==(GlobalData first, GlobalData second) 
        {
            // Checking the left side for null first lets `x == null` work without throwing. Two
            // nulls compare equal.
            if (object.ReferenceEquals(first, null))
            {
                return object.ReferenceEquals(second, null);
            }
            else
            {
                return first.Equals(second);
            }
        }

        public static bool operator !=(GlobalData first, GlobalData second) => !(first == second);

        public bool Equals(GlobalData other)
        {
            if (object.ReferenceEquals(other, null))
                return false;

            if (object.ReferenceEquals(this, other))
                return true;
                        
            // Covers every setting plus CachePath. Strings compare by ordinal value through ==, so
            // null equals only null.
            return this.CachePath == other.CachePath &&
                this.RenderingType == other.RenderingType &&
                this.AllowUncertifiedDevices == other.AllowUncertifiedDevices &&
                this.ReportUncertifiedDevices == other.ReportUncertifiedDevices &&
                this.FirstPromptAllowingUncertifiedDevices == other.FirstPromptAllowingUncertifiedDevices &&
                this.TraceOutputPath == other.TraceOutputPath &&
                this.NotifyOnRenderCompletion == other.NotifyOnRenderCompletion &&
                this.AutoSynchronize == other.AutoSynchronize &&
                this.LatestVersionURL == other.LatestVersionURL &&
                this.InteractiveAASamples == other.InteractiveAASamples;

        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR, so each step is (hash * 53) ^ value. For
            // example, the first step starts from 47 * 53 = 2491. In the default unchecked
            // context, overflow simply wraps.
            int hash = 47;

            // Null strings are skipped rather than hashed, which keeps two instances with null in
            // the same field hashing alike, matching Equals.
            if (this.CachePath != null)
                hash = hash * 53 ^ this.CachePath.GetHashCode();
            // The hash depends on settable members, so it changes whenever a setting changes. An
            // instance must not be mutated while it serves as a key in a hashed collection.
            hash = hash * 53 ^ this.RenderingType.GetHashCode();
            hash = hash * 53 ^ this.AllowUncertifiedDevices.GetHashCode();
            hash = hash * 53 ^ this.ReportUncertifiedDevices.GetHashCode();
            hash = hash * 53 ^ this.FirstPromptAllowingUncertifiedDevices.GetHashCode();
            hash = hash * 53 ^ this.NotifyOnRenderCompletion.GetHashCode();
            hash = hash * 53 ^ this.AutoSynchronize.GetHashCode();
            hash = hash * 53 ^ InteractiveAASamples.GetHashCode();
            if (LatestVersionURL != null)
                hash = hash * 53 ^ LatestVersionURL.GetHashCode();
            if (TraceOutputPath != null)
                hash = hash * 53 ^ TraceOutputPath.GetHashCode();

            return hash;
        }

        #endregion
    }
}
