/*
 * Holds two fixed lists of device names and answers whether a given name is supported. A name
 * matches when it equals an entry of the exact list, ignoring case, or when it contains any entry
 * of the partial list anywhere, also ignoring case. Neither list is changed anywhere, so the
 * answer depends only on the name passed in.
 */
using System;
using System.Linq;

namespace LANLETRA.ProRender.Engine.Core
{
    /// <summary>
    /// Enforces a whitelist of rendering devices.
    /// </summary>
    public class RprDeviceWhiteList
    {
        // cards in this list are supported and tested on Pro Render
        private static readonly string[] compatibleDevicesExactNames = 
        {
            "Radeon (TM) Pro Duo",
            "LANLETRA Radeon (TM) Pro Duo"
        };

        // supported devices are all "contains"
        private static readonly string[] compatibleDevicesPartialNames = 
        {
            "FirePro W600",
            "FirePro W2100",
            "FirePro W4100",
            "FirePro W4300",
            "FirePro W5000",
            "FirePro W5100",
            "FirePro W7000",
            "FirePro W7100",
            "FirePro W8000",
            "FirePro W8100",
            "FirePro W9000",
            "FirePro W9100",
            "FirePro S4000X",
            "FirePro S7000",
            "FirePro S7100X",
            "FirePro S7150",
            "FirePro S7150x2",
            "FirePro S9000",
            "FirePro S9050",
            "FirePro S9100",
            "FirePro S9150",
            "FirePro S9170",
            "FirePro S9300 X2",
            "FirePro S10000",
            "Radeon Pro WX",
            "Radeon (TM) Pro WX",
            "Radeon R9",
            "Radeon (TM) R9",
            "Radeon RX",
            "Radeon (TM) RX",
            "Radeon Vega Frontier Edition",
            "Vega 56",
            "Vega 64",
            "Vega 65",
            "Radeon Frontier",
            "Radeon(TM) Pro Duo",
            "Radeon Pro SSG",
            "Radeon Pro 450",
            "Radeon Pro 455",
            "Radeon Pro 460",
            "Radeon Pro 550",
            "Radeon Pro 555",
            "Radeon Pro 560",
            "Radeon Pro 570",
            "Radeon Pro 575",
            "Radeon Pro 580",
            "FirePro D500",
            "FirePro D700",
            "W4170M",
            "W4190M",
            "W5130M",
            "W5170M",
            "W6150M",
            "W6170M",
            "W7170M",
            "LANLETRA Radeon VII"
        };
        
        /// <summary>
        /// Checks whether a device name matches any whitelist items.
        /// </summary>
        public static bool IsDeviceNameWhiteListed(string deviceName)
        {
            // Null, empty and whitespace-only names all throw ArgumentNullException rather than
            // returning false, so a caller passing such a name from a device query gets an
            // exception.
            if (string.IsNullOrWhiteSpace(deviceName))
                throw new ArgumentNullException(nameof(deviceName));

            // exact match first
            if (compatibleDevicesExactNames.Contains(deviceName, StringComparer.OrdinalIgnoreCase))
                return true;

            // Lowercasing both sides with the invariant culture makes the substring test ignore
            // case. A partial entry therefore matches with extra words before or after it, and
            // when one entry is a prefix of another, the shorter entry already matches names
            // containing the longer one.
            deviceName = deviceName.ToLowerInvariant();

            // then check for match on any whitelist item
            if (compatibleDevicesPartialNames.Any(m => deviceName.Contains(m.ToLowerInvariant())))
                return true;

            // Reached only when neither list matched.
            return false;
        }
    }
}
