/*
 * Plain data types for image and material exchange. Image has a name, an ImageInfo, and float or
 * byte pixel arrays. ImageInfo is serializable and keeps its name as a raw pointer, alongside
 * sizes in pixels and millimetres, channel count, depth and element type. MaterialType names two
 * kinds.
 */
using System;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Materials.Axf
{
    public struct Image
    {
        public string name;
        public ImageInfo info;
        public float[] data;
        public byte[] dataLdr;
    }

    [Serializable]
    public struct ImageInfo
    {
        public IntPtr name;
        public Int32 width;
        public float mmWidth;
        public Int32 height;
        public float mmHeight;
        public Int32 channelCount;
        public Int32 depth;
        public ImageType type;
    }

    public enum ImageType
    {
        Byte,
        Float
    }

    public enum MaterialType
    {
        Svbrdf,
        Carpaint
    }
}
