/*
 * Holds the application settings as plain property classes grouped under JsonConfig, which
 * CreateFromFile fills in one step by reading a JSON file and deserializing it with
 * Newtonsoft.Json. Renderer resolves its two path settings against the user's local application
 * data folder on every read, so a relative path given in the JSON ends up under that folder.
 */
using System.Collections.Generic;

namespace LANLETRA.ProRender.Framework.Config
{
    public class Product
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Copyright { get; set; }
        public string Version { get; set; }
        public string RegistryKey { get; set; }
    }

    public class About
    {
        public List<AboutButton> Buttons { get; set; }
    }

    public class AboutButton
    {
        public string Label { get; set; }
        public string Target { get; set; }
    }

    public class UI
    {
        public bool InvertCameraMouseWheel { get; set; }
    }

    public class Renderer
    {
        /// <summary>
        /// Hold the paths exactly as set, for example by deserialization; only the getters below
        /// resolve them.
        /// </summary>
        private string _shaderCachePath;
        private string _tracePath;

        public string ShaderCachePath
        {
            get
            {
                // Path.Combine appends the stored value to the local application data folder, so
                // "cache" yields that folder's path plus cache, while a rooted stored value is
                // returned unchanged.
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    _shaderCachePath);
            }
            set { _shaderCachePath = value; }
        }
        public string TracePath
        {
            get
            {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    _tracePath);
            }
            set { _tracePath = value; }
        }

        public uint DeviceFlags { get; set; }
        public bool EnableTrace { get; set; }
        public bool EnableDenoiser { get; set; }
        public int TerminateTimeout { get; set; }
    }

    public class JsonConfig : IConfig
    {
        public Product Product { get; set; }
        public About About { get; set; }

        public UI UI { get; set; }

        public Renderer Renderer { get; set; }

        public static IConfig CreateFromFile(string path)
        {
            // Reads the whole file at once; sections missing from the JSON stay null, and read or
            // parse errors surface as exceptions to the caller.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Config.JsonConfig>(System.IO.File.ReadAllText(path));
        }
    }

    public interface IConfig
    {
        Product Product { get; set; }
        About About { get; set; }
        UI UI { get; set; }
        Renderer Renderer { get; set; }
    }
}
