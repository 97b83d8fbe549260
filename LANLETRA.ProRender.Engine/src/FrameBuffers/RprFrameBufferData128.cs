/*
 * Wraps a float pixel array holding four floats per pixel, stored row by row, together with the
 * width, height and scale copied from the source frame buffer. Each read is available by integer
 * coordinates, or by normalized coordinates that are scaled by the width and height. A pixel can
 * be read as a color, as three components, as a normal recentred on 0.5, or as an integer packed
 * from red and green. Dispose drops the array so IsValid turns false.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprFrameBufferData128 : IDisposable
    {
        public float[] Pixels { get; private set; }
        public Point2 Size { get; }
        public int Width => Size.X;
        public int Height => Size.Y;
        public float Scale { get; }
        public bool IsValid => Pixels != null;

        public RprFrameBufferData128() { }

        public RprFrameBufferData128(float[] pixels, RprFrameBuffer frameBuffer)
        {
            Pixels = pixels;
            Size = new Point2(frameBuffer.Width, frameBuffer.Height);
            Scale = frameBuffer.Scale;
        }

        public void Dispose()
        {
            Pixels = null;
        }

        public Color GetColor(int x, int y)
        {
            // The coordinates must lie within 0..Width-1 and 0..Height-1, or the index leaves the
            // array. For example, width 10 and (x 3, y 2) give the offset (2*10+3)*4 = 92.
            int offset = (y * Width + x) * 4;
            return new Color(Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], Pixels[offset + 3]);
        }

        public Color GetColorN(double nx, double ny)
        {
            // The scaled coordinates are truncated toward zero, so nx 0.25 on width 400 gives
            // column 100; inputs in [0,1) stay inside the image.
            return GetColor((int)(nx * Width), (int)(ny * Height));
        }

        public Vector3 GetValue(int x, int y)
        {
            int offset = (y * Width + x) * 4;
            return new Vector3(Pixels[offset], Pixels[offset + 1], Pixels[offset + 2]);
        }

        public Vector3 GetValueN(double nx, double ny)
        {
            return GetValue((int)(nx * Width), (int)(ny * Height));
        }

        public Vector3 GetNormal(int x, int y)
        {
            var value = GetValue(x, y);

            // A value that is invalid or has zero length is returned as it is, so an empty pixel
            // is not shifted by 0.5 and normalized.
            if (!value.IsValid || value.Length <= 0.0)
            {
                return value;
            }

            return (value - new Vector3(0.5f, 0.5f, 0.5f)).Normalized;
        }

        public Vector3 GetNormalN(double nx, double ny)
        {
            return GetNormal((int)(nx * Width), (int)(ny * Height));
        }

        public uint GetUint(int x, int y)
        {
            var color = GetColor(x, y);
            // Each channel is divided by alpha, then scaled to 0..255 and rounded; r 0.2 with a
            // 0.5 gives 102.
            uint r = (uint)Math.Round(color.r * 255.0f / color.a);
            uint g = (uint)Math.Round(color.g * 255.0f / color.a);
            
            // Red fills the low byte and green the next, so r 3 and g 2 give 3 + 2*256 = 515.
            return r + g * 256;
        }

        public uint GetUintN(double nx, double ny)
        {
            return GetUint((int)(nx * Width), (int)(ny * Height));
        }
    }
}
