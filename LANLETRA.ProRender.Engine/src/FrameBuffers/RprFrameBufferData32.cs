/*
 * Holds a byte pixel array with the width, height and scale copied from the source frame buffer at
 * construction. Dispose drops the array so IsValid becomes false, and the parameterless
 * constructor leaves the object invalid from the start.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprFrameBufferData32 : IDisposable
    {
        public byte[] Pixels { get; private set; }
        public Point2 Size { get; }
        public int Width => Size.X;
        public int Height => Size.Y;
        public float Scale { get; }
        public bool IsValid => Pixels != null;

        public RprFrameBufferData32() { }

        public RprFrameBufferData32(byte[] pixels, RprFrameBuffer frameBuffer)
        {
            Pixels = pixels;
            Size = new Point2(frameBuffer.Width, frameBuffer.Height);
            Scale = frameBuffer.Scale;
        }

        public void Dispose()
        {
            Pixels = null;
        }
    }
}
