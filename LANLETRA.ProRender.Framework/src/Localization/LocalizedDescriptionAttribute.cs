/*
 * Looks up its description through Localize when the attribute is constructed, so Localize must be
 * initialized before any description is read.
 */
using System;
using System.ComponentModel;

namespace LANLETRA.ProRender.Framework.Localization
{
    /// <summary>
    /// The localized description attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    internal class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string key) : base(Localize.Get(key))
        {}
    }
}
