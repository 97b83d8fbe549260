/*
 * Looks up localized strings in a static ResourceManager, which Initialize must set before any
 * other call. Get returns an empty string for an empty key; for a missing key it returns either
 * the key itself or an empty string. Format calls Get without asking for the key, so a missing key
 * gives it an empty pattern.
 */
using System;
using System.Resources;

namespace LANLETRA.ProRender.Framework.Localization
{
    internal class Localize
    {
        static ResourceManager Resources;

        public static void Initialize(ResourceManager resources)
        {
            Resources = resources;
        }

        public static string Get(string key, bool returnKeyIfNotFound = false)
        {
            if (String.IsNullOrEmpty(key)) return "";

            string result = Resources.GetString(key);
            if (result == null)
            {
                return returnKeyIfNotFound ? key : "";
            }

            return result;
        }

        public static bool Has(string key)
        {
            if (String.IsNullOrEmpty(key)) return false;

            return Resources.GetString(key) != null;
        }

        public static string Format(string key, params object[] args)
        {
            return String.Format(Get(key), args);
        }
    }
}
