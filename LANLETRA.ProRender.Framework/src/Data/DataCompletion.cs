using LANLETRA.ProRender.Framework.Utilities;
using Newtonsoft.Json;
using System;
using System.IO;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data object for render complete settings and stop criteria
    /// </summary>
    public class CompletionData : IEquatable<CompletionData>
    {
        /// <summary>
        /// Type of render completion stop criteria
        /// </summary>
        public CompletionType Type;
        /// <summary>
        /// Pass limit
        /// </summary>
        public PassLimitData PassLimit { get; private set; }
        /// <summary>
        /// Time limit
        /// </summary>
        public TimeLimitData TimeLimit { get; private set; }
        /// <summary>
        /// Auto save
        /// </summary>
        public AutoSaveData AutoSave { get; private set; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public CompletionData()
        {
            // The default is no stop criterion. The pass and time limits are still created, so
            // switching Type never meets a null.
            Type = CompletionType.Unlimited;
            PassLimit = new PassLimitData();
            TimeLimit = new TimeLimitData();
            AutoSave = new AutoSaveData();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public CompletionData(CompletionData other)
        {
            Type = other.Type;
            PassLimit = new PassLimitData(other.PassLimit);
            TimeLimit = new TimeLimitData(other.TimeLimit);
            AutoSave = new AutoSaveData(other.AutoSave);
        }

        /// <summary>
        /// Fills in an unspecified auto-save base directory; only AutoSave has asset locations
        /// here.
        /// </summary>
        public void UpdateAssetLocations()
        {
            AutoSave.UpdateAssetLocations();
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(CompletionData other)
        {
            // The limits are compared even when Type does not use them.
            return other != null &&
                   Type.Equals(other.Type) &&
                   PassLimit.Equals(other.PassLimit) &&
                   TimeLimit.Equals(other.TimeLimit) &&
                   AutoSave.Equals(other.AutoSave);
        }
        /// <summary>
        /// Copy
        /// </summary>
        /// <returns>Copied data</returns>
        public CompletionData Copy()
        {
            return new CompletionData(this);
        }
    }

    /// <summary>
    /// Data object for pass limit ("Number of passes") settings
    /// </summary>
    public class PassLimitData : IEquatable<PassLimitData>
    {
        /// <summary>
        /// pass limit minimum
        /// </summary>
        public const uint MinimumPassLimit = 1;
        /// <summary>
        /// pass limit maximum
        /// </summary>
        public const uint MaximumPassLimit = 1000000;
        /// <summary>
        /// pass limit default
        /// </summary>
        public const uint DefaultPassLimit = 100;

        /// <summary>
        /// Number of passes
        /// </summary>
        public uint LimitCount;

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public PassLimitData()
        {
            // The default is 100 passes, within the 1 to 1,000,000 range given by the constants.
            // No constructor enforces that range.
            LimitCount = DefaultPassLimit;
        }

        /// <summary>
        /// Stores the count as given, with no clamping to the minimum and maximum; callers must
        /// check it.
        /// </summary>
        public PassLimitData(uint plimitcount)
        {
            LimitCount = plimitcount;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public PassLimitData(PassLimitData other) : this(other.LimitCount)
        {
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(PassLimitData other)
        {
            // Compares only the pass count.
            return other != null &&
                   this.LimitCount == other.LimitCount;
        }
    }

    /// <summary>
    /// Data object for time limit ("Time Based") settings
    /// </summary>
    public class TimeLimitData : IEquatable<TimeLimitData>
    {
        /// <summary>
        /// minimum time limit seconds
        /// </summary>
        public const uint MinimumTimeLimitSeconds = 1;
        /// <summary>
        /// maximum time limit seconds
        /// </summary>
        public const uint MaximumTimeLimitSeconds = 60 * 60 * 24;
        /// <summary>
        /// default time limit seconds
        /// </summary>
        public const uint DefaultTimeLimitSeconds = 10 * 60;

        /// <summary>
        /// Time span
        /// </summary>
        public TimeSpan TimeSpan { get; set; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public TimeLimitData()
        {
            // The default is 600 seconds, or 10 minutes. The range limits run from 1 second to
            // 86,400 seconds (one day).
            TimeSpan = TimeSpan.FromSeconds(DefaultTimeLimitSeconds);
        }

        /// <summary>
        /// Stores the span as given, with no clamping to the second limits.
        /// </summary>
        public TimeLimitData(TimeSpan ptimespan)
        {
            TimeSpan = ptimespan;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public TimeLimitData(TimeLimitData other) : this(other.TimeSpan)
        {
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(TimeLimitData other)
        {
            // Compares by exact tick count.
            return other != null &&
                   this.TimeSpan == other.TimeSpan;
        }
    }

    /// <summary>
    /// Data object for auto save settings
    /// </summary>
    public class AutoSaveData : IEquatable<AutoSaveData>
    {
        /// <summary>
        /// auto save enabled flag
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// amount of minutes between savings
        /// </summary>
        public uint MinuteCycle;
        /// <summary>
        /// path to the save
        /// </summary>
        public string AutoSavePath;
        /// <summary>
        /// base directory of the save path
        /// </summary>
        public AssetLocation AutoSaveLocation = AssetLocation.ModelDirectory;
        /// <summary>
        /// format of the image to save
        /// </summary>
        public ImageFormatInfo ImageFormatInfo;

        /// <summary>
        /// minimum for MinuteCycle
        /// </summary>
        public const uint MinimumTime = 1;

        /// <summary>
        /// maximum for MinuteCycle
        /// </summary>
        public const uint MaximumTime = 3600;

        /// <summary>
        /// default for MinuteCycle
        /// </summary>
        public const uint DefaultTime = 10;

        /// <summary>
        /// Full path to the save
        /// </summary>
        [JsonIgnore]
        public string FullAutoSavePath
        {
            // Resolves AutoSavePath against AutoSaveLocation. It is excluded from JSON, so only
            // the relative parts are stored.
            get { return SceneData.GetFullAssetPath(AutoSavePath, AutoSaveLocation); }
        }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public AutoSaveData()
        {
            // Builds the default file name from the default image format, so the extension and the
            // format agree.
            var formats = new ImageFormatsInfo();
            Enabled = false;
            MinuteCycle = DefaultTime;
            AutoSavePath = "autosave." + formats.DefaultFormat.Extension;
            ImageFormatInfo = formats.DefaultFormat;
        }

        /// <summary>
        /// AutoSaveLocation is not a parameter here, so objects built this way start at
        /// ModelDirectory; the copy constructor then takes the other's location.
        /// </summary>
        public AutoSaveData(bool enabled, uint minutecycle, string autosavepath, ImageFormatInfo format)
        {
            Enabled = enabled;
            MinuteCycle = minutecycle;
            AutoSavePath = autosavepath;
            ImageFormatInfo = format;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public AutoSaveData(AutoSaveData other) : this(other.Enabled, other.MinuteCycle, other.AutoSavePath, other.ImageFormatInfo)
        {
            AutoSaveLocation = other.AutoSaveLocation;
        }

        /// <summary>
        /// Only an Unspecified location is resolved. The stored path is split into a base directory
        /// and a path under it, and a location that is already set is left alone.
        /// </summary>
        public void UpdateAssetLocations()
        {
            if (AutoSaveLocation == AssetLocation.Unspecified)
            {
                var assetData = SceneData.GetAssetData(AutoSavePath);
                AutoSaveLocation = assetData.Location;
                AutoSavePath = assetData.Path;
            }
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(AutoSaveData other)
        {
            // A null AutoSavePath on this side throws.
            return other != null &&
                   this.Enabled.Equals(other.Enabled) &&
                   this.MinuteCycle.Equals(other.MinuteCycle) &&
                   this.AutoSavePath.Equals(other.AutoSavePath) &&
                   this.AutoSaveLocation == other.AutoSaveLocation &&
                   this.ImageFormatInfo.Equals(other.ImageFormatInfo);
        }

        /// <summary>
        /// Passes the check to IoUtilities.ValidatePath and does nothing else.
        /// </summary>
        public static void ValidatePath(string path)
        {
            IoUtilities.ValidatePath(path);
        }

        /// <summary>
        /// Unlike FullAutoSavePath, this ignores AutoSaveLocation and always resolves a relative
        /// path against the model directory. A rooted path is returned as is.
        /// </summary>
        public string GetFullPath()
        {
            var savePath = AutoSavePath;
            if (!Path.IsPathRooted(AutoSavePath))
            {
                // A relative path such as "autosave.png" becomes that name inside
                // SceneData.ModelDirectory.
                savePath = Path.Combine(SceneData.ModelDirectory, savePath);
            }
            return savePath;
        }

        public bool TestPath()
        {
            // Checks that the resolved location, with AutoSaveLocation taken into account, can be
            // written.
            return IoUtilities.TestPathWrite(FullAutoSavePath);
        }
    }

    /// <summary>
    /// CompletionData changed event data
    /// </summary>
    public class CompletionDataChanged
    {
        /// <summary>
        /// CompletionData
        /// </summary>
        public CompletionData Data { get; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="data">CompletionData</param>
        public CompletionDataChanged(CompletionData data)
        {
            // Keeps the reference it is given; the sender decides whether a handler gets a
            // snapshot.
            Data = data;
        }
    }
}
