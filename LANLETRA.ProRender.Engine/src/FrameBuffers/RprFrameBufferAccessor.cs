/*
 * Gives read access to one frame's AOV and composite buffers, together with the full resolution
 * and the tile they cover. The lookup methods return null for a missing key. The data getters
 * instead index directly and throw KeyNotFoundException for a missing key. Each getter wraps
 * whatever the buffer's read returned, which is null before a required resolve.
 */
using LANLETRA.ProRender.Framework.Maths;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprFrameBufferAccessor
    {
        private List<RprFrameBuffer> _frameBuffers;
        private Dictionary<Core.Rpr.Aov, RprAovFrameBuffer> _aovs;
        private Dictionary<string, RprCompositeFrameBuffer> _composites;

        public Point2 Resolution { get; }
        public Rect2 Tile { get; }
        /// <summary>
        /// Pixel size of the tile, not of the full resolution.
        /// </summary>
        public Point2 Size => Tile.Size;

        internal RprFrameBufferAccessor(Point2 resolution, Rect2 tile, List<RprFrameBuffer> frameBuffers, Dictionary<Core.Rpr.Aov, RprAovFrameBuffer> aovs, Dictionary<string, RprCompositeFrameBuffer> composites)
        {
            // Keeps the given collections themselves, so later changes to them are visible through
            // this accessor.
            _frameBuffers = frameBuffers;
            _aovs = aovs;
            _composites = composites;

            Resolution = resolution;
            Tile = tile;
        }

        public RprAovFrameBuffer GetAov(Core.Rpr.Aov aov)
        {
            return !_aovs.ContainsKey(aov) ? null : _aovs[aov];
        }

        public RprCompositeFrameBuffer GetComposite(string name)
        {
            return !HasComposite(name) ? null : _composites[name];
        }

        public bool HasComposite(string name)
        {
            return _composites.ContainsKey(name);
        }

        /// <summary>
        /// Passing a dest of matching length lets the buffer fill it instead of allocating a new
        /// array.
        /// </summary>
        public RprFrameBufferData128 GetAovData128(Core.Rpr.Aov aov, float[] dest = null)
        {
            var frameBuffer = _aovs[aov];
            return new RprFrameBufferData128(frameBuffer.GetData128(dest), frameBuffer);
        }

        public RprFrameBufferData32 GetAovData32(Core.Rpr.Aov aov, byte[] dest = null)
        {
            var frameBuffer = _aovs[aov];
            return new RprFrameBufferData32(frameBuffer.GetData32(dest), frameBuffer);
        }

        public RprFrameBufferData128 GetCompositeData128(string name, float[] dest = null)
        {
            var frameBuffer = _composites[name];
            return new RprFrameBufferData128(frameBuffer.GetData128(dest), frameBuffer);
        }

        public RprFrameBufferData32 GetCompositeData32(string name, byte[] dest = null)
        {
            var frameBuffer = _composites[name];
            return new RprFrameBufferData32(frameBuffer.GetData32(dest), frameBuffer);
        }
    }
}
