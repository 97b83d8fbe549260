/*
 * Immutable pair of an asset location and a path, both fixed when the object is constructed.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public class AssetData
    {
        public AssetData(AssetLocation location, string path)
        {
            Location = location;
            Path = path;
        }

        public AssetLocation Location { get; }

        public string Path { get; }
    }
}
