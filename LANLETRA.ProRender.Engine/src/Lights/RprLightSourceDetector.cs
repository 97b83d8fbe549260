/*
 * Finds bright light sources in an equirectangular environment image and stores them as spot
 * lights in Lights. Each public entry point turns RGBE bytes, 8-bit RGB bytes or float RGB into a
 * luminance array, averaging 2x2 blocks when the width exceeds ResizeLimit. It then passes the
 * reduced size to ComputeLightsInternal. That method scatters Hammersley points over the unit
 * sphere, keeps the brightest pixel near each point, groups nearby bright pixels, and merges
 * groups joined by a bright straight path. Each surviving group becomes a light placed on a sphere
 * of radius EnvRadius. Set EnvRadius and EnvBrightness before calling, because every call rebuilds
 * Lights from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Lights
{
    internal class RprLightSourceDetector
    {
        /// <summary>
        /// One bright pixel found from a sphere sample; clusterPos starts at originalPos and later
        /// moves toward merged neighbours.
        /// </summary>
        private struct LightSample
        {
            public float luminance;
            public Vector2 clusterPos;
            public Vector2 originalPos;
            public Vector3 worldPos;
            public int clusterCount;
        }

        /// <summary>
        /// Widths above this are halved before analysis; it is also the reference width that scales
        /// the pixel-sized constants below.
        /// </summary>
        private const uint ResizeLimit = 1024;
        /// <summary>
        /// Samples per pixel, so a 1024x512 map gives (uint)(0.006 * 524288) = 3145 sphere samples.
        /// </summary>
        private const float SamplesMultiplier = 0.006f;
        private const int EuclideanThresholdPixel = 30;
        private const int LocalClusterSizePixel = 12;
        /// <summary>
        /// Sample luminance times EnvBrightness must exceed this to count as a light.
        /// </summary>
        private const float LuminanceThreshold = 0.65f;
        /// <summary>
        /// Largest allowed gap between a path's running mean and its clamped start luminance, used
        /// while that mean is below 1.0.
        /// </summary>
        private const float BresenhamThreshold = 0.15f;
        /// <summary>
        /// Caps every luminance read in BresenhamCheck, so very hot pixels do not dominate the path
        /// mean.
        /// </summary>
        private const float BresenhamMaxClamp = 1.25f;

        /// <summary>
        /// Cleared and refilled by each ComputeLightsInternal call.
        /// </summary>
        public LightsData Lights;

        /// <summary>
        /// Radius of the sphere on which the detected lights are placed.
        /// </summary>
        public float EnvRadius;

        /// <summary>
        /// Scales both the threshold test and the output intensity.
        /// </summary>
        public float EnvBrightness;

        public RprLightSourceDetector()
        {
            Lights = new LightsData();

            EnvRadius = 1.0f;
            EnvBrightness = 1.0f;
        }

        /// <summary>
        /// Expects 4 bytes per pixel in RGBE form; decoding happens in RprImageUtil.RgbeToFloat.
        /// </summary>
        public void ComputeLightsRgbe(uint width, uint height, byte[] imageData, bool flipY)
        {
            var luminance = ComputeLuminance(width, height, imageData, flipY, GetColorRgbe, GetAverageColorRgbe);

            // Repeats the halving done inside ComputeLuminance, so the size passed on matches the
            // luminance array; both checks must stay in sync.
            if (width > ResizeLimit)
            {
                width /= 2;
                height /= 2;
            }

            ComputeLightsInternal(width, height, luminance);
        }

        /// <summary>
        /// Expects 3 bytes per pixel, each mapped to 0..1 by dividing by 255.
        /// </summary>
        public void ComputeLights(uint width, uint height, byte[] imageData, bool flipY)
        {
            var luminance = ComputeLuminance(width, height, imageData, flipY, GetColorLdr, GetAverageColorLdr);

            if (width > ResizeLimit)
            {
                width /= 2;
                height /= 2;
            }

            ComputeLightsInternal(width, height, luminance);
        }

        /// <summary>
        /// Expects 3 floats per pixel, used unscaled.
        /// </summary>
        public void ComputeLights(uint width, uint height, float[] imageData, bool flipY)
        {
            var luminance = ComputeLuminance(width, height, imageData, flipY, GetColor, GetAverageColor);

            if (width > ResizeLimit)
            {
                width /= 2;
                height /= 2;
            }

            ComputeLightsInternal(width, height, luminance);
        }

        /// <summary>
        /// Builds a row-major luminance array of the analysed size. When flipY is set, source row y
        /// is written to output row height-1-y. The callbacks receive the full source width so they
        /// can index the original buffer.
        /// </summary>
        private float[] ComputeLuminance<T>(uint width, uint height, T[] imageData, bool flipY, Func<T[], uint, uint, uint, Vector3> getColorFunc, Func<T[], uint, uint, uint, uint, Vector3> averageColorFunc)
        {
            uint imageWidth = width;
            uint imageHeight = height;
            float[] luminance;

            // With a 2048x1024 source, the output is 1024x512, and output pixel (x,y) averages
            // source pixels (2x..2x+1, 2y..2y+1). An odd dimension drops its last row or column.
            if (width > ResizeLimit)
            {
                // downscale
                imageWidth /= 2;
                imageHeight /= 2;
                luminance = new float[imageWidth * imageHeight];

                for (uint y = 0; y < imageHeight; ++y)
                {
                    uint lineOffset = (flipY ? imageHeight - 1 - y : y) * imageWidth;

                    for (uint x = 0; x < imageWidth; ++x)
                    {
                        var color = averageColorFunc(imageData, x, y, 0 /*offset*/, width);
                        luminance[lineOffset + x] = GetLuminance(color.X, color.Y, color.Z);
                    }
                }
            }
            else
            {
                luminance = new float[imageWidth * imageHeight];
                for (uint y = 0; y < imageHeight; ++y)
                {
                    uint lineOffset = (flipY ? imageHeight - 1 - y : y) * imageWidth;
                    for (uint x = 0; x < imageWidth; ++x)
                    {
                        var color = getColorFunc(imageData, x, y, width);
                        luminance[lineOffset + x] = GetLuminance(color.X, color.Y, color.Z);
                    }
                }
            }

            return luminance;
        }

        /// <summary>
        /// Can also be called directly with a precomputed luminance array of width*height floats.
        /// Any earlier lights are discarded first.
        /// </summary>
        public void ComputeLightsInternal(uint width, uint height, float[] luminance)
        {
            Lights.Clear();

            uint s = (uint)(SamplesMultiplier * width * height);
            // The search window scales with width: at 1024 it is (uint)(12*1.0)+1 = 13, which
            // ComputeLocalLuminance turns into a 12x12 window.
            uint localClusterSize = (uint)((float)LocalClusterSizePixel * ((float)width / ResizeLimit)) + 1;

            var lightsSamples = new List<LightSample>();
            // find brightest pixel for each point
            for (uint i = 0; i < s; i++)
            {
                // Hammersley points spread the samples evenly, and SphereSampleCartesian maps them
                // uniformly over the sphere. Poles therefore get no more samples than the equator,
                // even though the equirectangular image stretches them.
                Hammersley2d(i, s, out float u, out float v);
                var pos = SphereSampleCartesian(u, v);
                var uv = SphereToEquirectangular(pos, width, height);

                // Snaps the sample to the brightest pixel nearby, so several samples often land on
                // the same bright pixel.
                var pixel = ComputeLocalLuminance(luminance, width, height, (uint)uv.X, (uint)uv.Y, localClusterSize);

                if (pixel.Z * EnvBrightness > LuminanceThreshold)
                {
                    var sample = new LightSample
                    {
                        originalPos = new Vector2(pixel.X, pixel.Y),
                        clusterPos = new Vector2(pixel.X, pixel.Y),
                        worldPos = pos,
                        clusterCount = 0,
                        luminance = pixel.Z
                    };

                    lightsSamples.Add(sample);
                }
            }

            // merge brightest pixel into brightest
            lightsSamples.Sort((obj1, obj2) => obj2.luminance.CompareTo(obj1.luminance));

            // euclidean distance
            int[] clusters = new int[lightsSamples.Count];
            FillArray(clusters, -1);
            float euclideanThreshold = EuclideanThresholdPixel * ((float)width / ResizeLimit);
            // Greedy clustering: each still unassigned sample starts a cluster and claims every
            // unassigned sample within euclideanThreshold pixels of itself. Members are only ever
            // later, dimmer indices, because every earlier index is already assigned when i is
            // reached.
            for (int i = 0; i < lightsSamples.Count; ++i)
            {
                if (clusters[i] == -1)
                {
                    clusters[i] = i;
                    var ui = lightsSamples[i].originalPos;
                    for (int j = 0; j < lightsSamples.Count; ++j)
                    {
                        if (i != j)
                        {
                            if(clusters[j] == -1)
                            {
                                if(ui.Distance(lightsSamples[j].originalPos) < euclideanThreshold)
                                {
                                    clusters[j] = i;
                                }
                            }
                        }
                    }
                }
            }

            int[] refined = new int[lightsSamples.Count];
            FillArray(refined, -1);

            // Each seed index first appears at its own position, so Distinct leaves the seed
            // indices in ascending order, which is brightest first.
            clusters = clusters.Distinct().ToArray();

            // Merges seeds whose connecting line stays bright. A seed already absorbed by a
            // brighter one is skipped, so only root seeds collect others.
            foreach (var i in clusters)
            {
                if(refined[i] == -1)
                {
                    refined[i] = i;
                    var light = lightsSamples[i];
                    var ui = light.originalPos;
                    light.clusterCount = 1;
                    foreach (var j in clusters)
                    {
                        var uj = lightsSamples[j].originalPos;
                        if((i != j) && (refined[j] == -1))
                        {
                            // Bresenham check
                            if(BresenhamCheck(luminance, (int)width, (int)height, (int)ui.X, (int)ui.Y, (int)uj.X, (int)uj.Y))
                            {
                                var lightSampleJ = lightsSamples[j];
                                refined[j] = i;
                                // The weight is at most 1, because j is dimmer than i. Example:
                                // clusterPos (100,50), j at (110,50) with weight 0.5 gives
                                // ((100,50)+(55,25))/1.5 = (103.3,50). Each merge blends into the
                                // current average, not into a sum over all members.
                                float wjNorm = lightSampleJ.luminance / light.luminance;
                                light.clusterPos += lightSampleJ.originalPos * wjNorm;
                                light.clusterPos /= 1 + wjNorm;
                                ++light.clusterCount;
                            }
                        }
                    }
                    // LightSample is a struct, so light is a copy; without this write-back,
                    // clusterPos and clusterCount would be lost.
                    lightsSamples[i] = light;
                }
            }

            // What remains is each root index once (refined[i]==i), plus the -1 of unmerged
            // non-seed samples, which is skipped. Lights are therefore numbered brightest first.
            refined = refined.Distinct().ToArray();

            int lightCounter = 0;
            foreach(var i in refined)
            {
                if (i != -1)
                {
                    var light = lightsSamples[i];
                    var lightData = new LightData();
                    var lightSpherePos = EquirectangularToSphere(light.clusterPos, width, height);
                    lightData.Id = "EnvLight_" + lightCounter++;
                    // Uses only the root sample's own luminance, not a total over merged samples.
                    lightData.Intensity = light.luminance * EnvBrightness;
                    lightData.Type = LightType.Spot;
                    lightData.Position = lightSpherePos * EnvRadius;
                    // Turns the sphere's z axis into the output Y axis and mirrors X.
                    lightData.Position = new Vector3(-lightData.Position.X, lightData.Position.Z, lightData.Position.Y);
                    Lights.AddLight(lightData);
                }
            }
        }

        /// <summary>
        /// Reverses the 32 bits of the index, so 1 becomes 0.5, 2 becomes 0.25 and 3 becomes 0.75,
        /// filling [0,1) evenly.
        /// </summary>
        private static float RadicalInverseVanDerCorput(uint bits)
        {
            bits = (bits << 16) | (bits >> 16);
            bits = ((bits & 0x55555555) << 1) | ((bits & 0xAAAAAAAA) >> 1);
            bits = ((bits & 0x33333333) << 2) | ((bits & 0xCCCCCCCC) >> 2);
            bits = ((bits & 0x0F0F0F0F) << 4) | ((bits & 0xF0F0F0F0) >> 4);
            bits = ((bits & 0x00FF00FF) << 8) | ((bits & 0xFF00FF00) >> 8);
            return (float)(bits * 2.3283064365386963e-10); // / 0x100000000
        }

        private static void Hammersley2d(uint i, uint SampleCount, out float u, out float v)
        {
            u = (float)i / (float)SampleCount;
            v = RadicalInverseVanDerCorput(i);
        }

        /// <summary>
        /// cosTheta = 2u-1 is uniform in [-1,1], which gives a uniform distribution over the
        /// sphere's area. Z is the polar axis.
        /// </summary>
        private static Vector3 SphereSampleCartesian(float u, float v)
        {
            float phi = v * 2.0f * (float)Math.PI;
            float cosTheta = 2.0f * u - 1.0f;
            float sinTheta = (float)Math.Sqrt(1.0f - cosTheta * cosTheta);
            return new Vector3((float)Math.Cos(phi) * sinTheta, (float)Math.Sin(phi) * sinTheta, cosTheta);
        }

        /// <summary>
        /// The scale factors are the inverses of EquirectangularToSphere's 2π and π, so longitude
        /// and latitude map to [-0.5,0.5] and, after the shift, to [0,1]. Example: (1,0,0) gives
        /// angles (0,0), so pixel ((w-1)/2,(h-1)/2), which callers truncate to integers.
        /// </summary>
        private static Vector2 SphereToEquirectangular(Vector3 pos, uint width, uint height)
        {
            var angleScale = new Vector2(0.1591, 0.3183);
            var uv = new Vector2(Math.Atan2(pos[1], pos[0]), Math.Asin(pos[2]));
            uv = Vector2.Scale(uv, angleScale);
            uv += new Vector2(0.5f, 0.5f);
            return new Vector2(Clamp(uv.X * (width - 1), 0, width - 1), Clamp(uv.Y * (height - 1), 0, height - 1));
        }

        private static Vector3 EquirectangularToSphere(Vector2 pos, uint width, uint height)
        {
            // Inverse of SphereToEquirectangular: pixel to [0,1], then to angles of [-π,π]
            // longitude and [-π/2,π/2] latitude, then to a unit vector.
            pos = Vector2.Scale(pos, new Vector2(1.0 / (width - 1), 1.0 / (height - 1)));
            pos -= new Vector2(0.5f, 0.5f);
            var angleScale = new Vector2(2.0f * (float)Math.PI, (float)Math.PI);
            pos = Vector2.Scale(pos, angleScale);
            float cosLatitude = (float)Math.Cos(pos.Y);
            return new Vector3(Math.Cos(pos.X) * cosLatitude, Math.Sin(pos.X) * cosLatitude, Math.Sin(pos.Y));
        }

        /// <summary>
        /// Scans offsets -s..s-1 on both axes, clamping at the borders, and returns (x, y,
        /// luminance) of the brightest pixel. Ties keep the first one found in row order. If
        /// nothing is above 0, it returns the given x,y with luminance 0.
        /// </summary>
        private static Vector3 ComputeLocalLuminance(float[] luminance, uint width, uint height, uint x, uint y, uint size)
        {
            int s = (int)(size / 2);
            float maxLuminance = 0.0f;
            float u = x;
            float v = y;
            for (int j = -s; j < s; ++j)
            {
                int y1 = Clamp((int)y + j, 0, (int)height - 1);
                for (int i = -s; i < s; ++i)
                {
                    int x1 = Clamp((int)x + i, 0, (int)width - 1);
                    float l = luminance[y1 * width + x1];
                    if (l > maxLuminance)
                    {
                        maxLuminance = l;
                        u = x1;
                        v = y1;
                    }
                }
            }

            return new Vector3(u, v, maxLuminance);
        }

        /// <summary>
        /// Walks the integer line from the pixel after the start up to and including the end,
        /// keeping a running mean of clamped luminance. It fails as soon as that mean is below 1.0
        /// and more than BresenhamThreshold away from the clamped start. Example: a start of 1.4
        /// clamps to 1.25, so path pixels of 1.0 pass while 0.9 fails (0.35 gap). Identical points
        /// return true.
        /// </summary>
        private static bool BresenhamCheck(float[] luminance, int width, int height, int x0, int y0, int x1, int y1)
        {
            int dx = x1 - x0;
            int sx = Convert.ToInt32(dx > 0) - Convert.ToInt32(dx < 0);
            // The step sizes are doubled so that the error term p can start at half a step without
            // fractions.
            dx = Math.Abs(dx) << 1;
            int dy = y1 - y0;
            int sy = Convert.ToInt32(dy > 0) - Convert.ToInt32(dy < 0);
            dy = Math.Abs(dy) << 1;
            float maxLuminance = Math.Min(luminance[y0 * width + x0], BresenhamMaxClamp);
            float currentLuminance = 0;

            int counter = 0;

            // The longer axis drives the loop, so every step moves one pixel along it.
            if (dx >= dy)
            {
                int p = dy - (dx >> 1);
                while (x0 != x1)
                {
                    // When the error is exactly 0, the minor axis steps only for positive travel
                    // along the major axis.
                    if (p > 0 || (p == 0 && sx > 0))
                    {
                        p -= dx;
                        y0 += sy;
                    }

                    p += dy;
                    x0 += sx;

                    currentLuminance += Math.Min(luminance[y0 * width + x0], BresenhamMaxClamp);
                    counter++;
                    float mean = currentLuminance / counter;
                    if (Math.Abs(mean - maxLuminance) > BresenhamThreshold && mean < 1.0)
                    {
                        return false;
                    }
                }
            }
            else
            {
                int p = dx - (dy >> 1);
                while (y0 != y1)
                {
                    if (p > 0 || (p == 0 && sy > 0))
                    {
                        p -= dy;
                        x0 += sx;
                    }

                    p += dx;
                    y0 += sy;
                    currentLuminance += Math.Min(luminance[y0 * width + x0], BresenhamMaxClamp);
                    counter++;
                    float mean = currentLuminance / counter;
                    if (Math.Abs(mean - maxLuminance) > BresenhamThreshold && mean < 1.0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static float Clamp(float n, float smallest, float largest)
        {
            return Math.Max(smallest, Math.Min(n, largest));
        }

        private static int Clamp(int n, int smallest, int largest)
        {
            return Math.Max(smallest, Math.Min(n, largest));
        }

        private static void FillArray<T>(T[] arr, T val)
        {
            for (int i = 0; i < arr.Length; ++i)
            {
                arr[i] = val;
            }
        }

        /// <summary>
        /// Averages the 2x2 RGBE block at (2x,2y) of a 4-byte-per-pixel image whose full row width
        /// is width.
        /// </summary>
        private static Vector3 GetAverageColorRgbe(byte[] img, uint x, uint y, uint offset, uint width)
        {
            x *= 2;
            y *= 2;
            uint o1 = y * width * 4;
            uint o2 = (y + 1) * width * 4;
            uint px = x * 4;
            uint px1 = (x + 1) * 4;
            var v = (RprImageUtil.RgbeToFloat(img[o1 + px], img[o1 + px + 1], img[o1 + px + 2], img[o1 + px + 3]) +
                    RprImageUtil.RgbeToFloat(img[o2 + px], img[o2 + px + 1], img[o2 + px + 2], img[o2 + px + 3]) +
                    RprImageUtil.RgbeToFloat(img[o2 + px1], img[o2 + px1 + 1], img[o2 + px1 + 2], img[o2 + px1 + 3]) +
                    RprImageUtil.RgbeToFloat(img[o1 + px1], img[o1 + px1 + 1], img[o1 + px1 + 2], img[o1 + px1 + 3])) * 0.25f;

            return v;
        }

        private static Vector3 GetColorRgbe(byte[] img, uint x, uint y, uint width)
        {
            uint o = y * width * 4 + x * 4;
            return RprImageUtil.RgbeToFloat(img[o], img[o + 1], img[o + 2], img[o + 3]);
        }

        /// <summary>
        /// The 0.25 turns the four-pixel sums from GetValue into a mean per channel.
        /// </summary>
        private static Vector3 GetAverageColor(float[] img, uint x, uint y, uint offset, uint width)
        {
            Vector3 v = new Vector3();
            v.X = GetValue(img, x, y, 0, width);
            v.Y = GetValue(img, x, y, 1, width);
            v.Z = GetValue(img, x, y, 2, width);
            v *= 0.25f;

            return v;
        }

        /// <summary>
        /// Sums one channel over the 2x2 block at (2x,2y) in a 3-float-per-pixel image. Width is
        /// turned into a row stride in floats.
        /// </summary>
        private static float GetValue(float[] img, uint x, uint y, uint offset, uint width)
        {
            x *= 2;
            y *= 2;
            width *= 3;
            var v = img[y * width + x * 3 + offset] +
                img[y * width + (x + 1) * 3 + offset] +
                img[(y + 1) * width + (x + 1) * 3 + offset] +
                img[(y + 1) * width + x * 3 + offset];

            return v;
        }

        private static Vector3 GetColor(float[] img, uint x, uint y, uint width)
        {
            uint o = y * width * 3 + x * 3;
            return new Vector3(img[o], img[o + 1], img[o + 2]);
        }

        /// <summary>
        /// Byte counterpart of GetAverageColor, giving channels in 0..1.
        /// </summary>
        private static Vector3 GetAverageColorLdr(byte[] img, uint x, uint y, uint offset, uint width)
        {
            Vector3 v = new Vector3();
            v.X = GetValue(img, x, y, 0, width);
            v.Y = GetValue(img, x, y, 1, width);
            v.Z = GetValue(img, x, y, 2, width);
            v *= 0.25f;

            return v;
        }

        /// <summary>
        /// The sum of four bytes, divided by 255, falls in 0..4. The caller's 0.25 brings it back
        /// to 0..1.
        /// </summary>
        private static float GetValue(byte[] img, uint x, uint y, uint offset, uint width)
        {
            x *= 2;
            y *= 2;
            width *= 3;
            var v = (
                img[y * width + x * 3 + offset] +
                img[y * width + (x + 1) * 3 + offset] +
                img[(y + 1) * width + (x + 1) * 3 + offset] +
                img[(y + 1) * width + x * 3 + offset]) / 255.0f;

            return v;
        }

        private static Vector3 GetColorLdr(byte[] img, uint x, uint y, uint width)
        {
            uint o = y * width * 3 + x * 3;
            return new Vector3(img[o] / 255.0f, img[o + 1] / 255.0f, img[o + 2] / 255.0f);
        }

        /// <summary>
        /// Rec. 709 luma weights, which sum to 1, so equal channels give that same value.
        /// </summary>
        private static float GetLuminance(float r, float g, float b)
        {
            return r * 0.2126f + g * 0.7152f + b * 0.0722f;
        }
    }
}
