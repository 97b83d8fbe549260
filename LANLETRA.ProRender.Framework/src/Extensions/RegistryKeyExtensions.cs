/*
 * Reads and writes typed registry values with fallbacks. Each TryRead passes the default to
 * GetValue so a missing value yields it, then hands the raw object to the matching TryParse, which
 * converts it or returns the default. Writes store bools and uints as DWORD and enums, floats and
 * doubles as strings, which the read side parses back from text.
 */
using System;
using Microsoft.Win32;

namespace LANLETRA.ProRender.Framework.Extensions
{
    public static class RegistryKeyExtensions
    {
        public static T TryReadEnum<T>(this RegistryKey key, string valueName, T defaultValue) 
            where T : struct
        {
            // The default is passed as its name, so a missing value parses back to the same
            // member.
            return TryParseEnum(key.GetValue(valueName, defaultValue.ToString()), defaultValue);
        }

        public static T TryParseEnum<T>(object read, T defaultValue)
            where T : struct
        {
            T value = defaultValue;
            // Enum.TryParse without ignoreCase is case-sensitive and also accepts numeric strings,
            // so a stored 3 yields the value 3 even if no member defines it.
            if (Enum.TryParse(read.ToString(), out value))
            {
                return value;
            }

            return defaultValue;
        }

        public static bool TryReadBool(this RegistryKey key, string valueName, bool defaultValue)
        {
            return TryParseBool(key.GetValue(valueName, defaultValue), defaultValue);
        }

        public static string TryReadString(this RegistryKey key, string valueName, string defaultValue)
        {
            // An empty string stored in the registry is treated like a missing value.
            var read = key.GetValue(valueName, defaultValue).ToString();
            if (read.Equals(""))
                return defaultValue;
            return read;
        }

        /// <summary>
        /// A DWORD comes back boxed as int, so the value-type branch turns a boxed int 0 into false
        /// and any other number into true; strings such as "True" go through bool.TryParse.
        /// </summary>
        public static bool TryParseBool(object value, bool defaultValue)
        {
            if (value is bool)
            {
                return (bool)value;
            }

            if (value.GetType().IsValueType)
            {
                return !value.Equals(0);
            }

            bool read = false;
            if (bool.TryParse(value.ToString(), out read))
            {
                return read;
            }

            return defaultValue;
        }

        public static uint TryReadUInt(this RegistryKey key, string valueName, uint defaultValue)
        {
            return TryParseUInt(key.GetValue(valueName, defaultValue), defaultValue);
        }

        /// <summary>
        /// DWORDs are read back as boxed int rather than uint, so they take the text-parsing path
        /// below.
        /// </summary>
        public static uint TryParseUInt(object value, uint defaultValue)
        {
            if (value is uint)
            {
                return (uint)value;
            }

            uint read = 0;
            if (uint.TryParse(value.ToString(), out read))
            {
                return read;
            }

            return defaultValue;
        }

        public static float TryReadFloat(this RegistryKey key, string name, float defaultValue)
        {
            return TryParseFloat(key.GetValue(name, defaultValue), defaultValue);
        }

        /// <summary>
        /// Without a format provider, float.TryParse uses the current culture, as the string
        /// written by the float overload of Write does.
        /// </summary>
        public static float TryParseFloat(object value, float defaultValue)
        {
            float read = 0;
            if (float.TryParse(value.ToString(), out read))
            {
                return read;
            }

            return defaultValue;
        }

        public static double TryReadDouble(this RegistryKey key, string name, double defaultValue)
        {
            return TryParseDouble(key.GetValue(name, defaultValue), defaultValue);
        }

        public static double TryParseDouble(object value, double defaultValue)
        {
            double read = 0;
            if (double.TryParse(value.ToString(), out read))
            {
                return read;
            }

            return defaultValue;
        }

        public static void Write(this RegistryKey key, string name, Enum value)
        {
            key.SetValue(name, value.ToString());
        }

        public static void Write(this RegistryKey key, string name, bool value)
        {
            // Bools are stored as DWORD 1 or 0 through the uint overload.
            Write(key, name, value ? 1u : 0u);
        }

        public static void Write(this RegistryKey key, string name, uint value)
        {
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        public static void Write(this RegistryKey key, string name, string value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }
        
        public static void Write(this RegistryKey key, string name, float value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }
        
        public static void Write(this RegistryKey key, string name, double value)
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }
    }
}
