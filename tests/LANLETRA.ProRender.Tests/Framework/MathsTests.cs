/*
 * These tests pin down the maths and unit helpers with hand-computed values: unit conversion,
 * colour conversion from host types, HSV and colour temperature, bounding boxes under transforms,
 * and planes in Cartesian form.
 */
using System;
using Bunkspeed.Common.Base.Types;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;
using Color = LANLETRA.ProRender.Framework.Maths.Color;

namespace LANLETRA.ProRender.Tests.Framework
{
    public class MathsTests
    {
        [Fact]
        public void Units_ConvertToAndFromMetres()
        {
            var units = new UnitsData();
            // Here the limit is 100 in the default unit. After the type is switched to inches, the
            // same limit reads 100 / 0.0254 ≈ 3937.0079, and 12 inches × 0.0254 gives 0.3048 m.
            Assert.Equal(100, units.MaxValue, 9);

            units.Type = UnitType.Inches;

            Assert.Equal("inches", units.Name);
            Assert.Equal(0.3048, units.ToMeters(12), 9);
            Assert.Equal(500, new UnitsData { Type = UnitType.Millimeters }.FromMeters(0.5), 9);
            Assert.Equal(100 / 0.0254, units.MaxValue, 9);
        }

        [Fact]
        public void Colors_FromHostTypes_ToHsv_FromKelvin()
        {
            Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 1f), Color.FromViz(new Color3F(0.2f, 0.4f, 0.6f)));
            Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 0.5f), Color.FromViz(new Color4F { R = 0.2f, G = 0.4f, B = 0.6f, A = 0.5f }));
            // An integer array with three entries gives a fully opaque colour, with alpha 255.
            Assert.Equal(255, new Color(new[] { 255, 128, 0 }).A);

            // For (0, 0.5, 1), the maximum is 1, so V = 1, and the minimum is 0, so S = 1. Blue is
            // the largest channel, so H = 240 + 60 × (0 − 0.5) / 1 = 210. Alpha passes through
            // unchanged.
            var hsv = new Color(0f, 0.5f, 1f, 0.25f).ToHsv();
            Assert.Equal(210f, hsv.H, 3);
            Assert.Equal(1f, hsv.S, 5);
            Assert.Equal(1f, hsv.V, 5);
            Assert.Equal(0.25f, hsv.A);

            var daylight = Color.FromKelvin(6500);
            Assert.Equal(1f, daylight.r);
            Assert.InRange(daylight.b, 0.97f, 0.99f);
            var candle = Color.FromKelvin(1000);
            Assert.Equal(0f, candle.b);
            // Since 40000 K and 90000 K give equal colours, the conversion saturates at or below
            // 40000 K. At 1000 K, blue is held at 0.
            Assert.Equal(Color.FromKelvin(40000), Color.FromKelvin(90000));
        }

        [Fact]
        public void BoundingBox_Transform_CoversEveryCorner()
        {
            var box = new BoundingBox(new Vector3(-1f, -1f, -1f), new Vector3(1f, 1f, 1f));

            var moved = box.Transform(Matrix.Translation(10, 0, 0));
            Assert.Equal(new Vector3(9f, -1f, -1f), moved.Min);
            Assert.Equal(new Vector3(11f, 1f, 1f), moved.Max);

            // A 45° turn about Y moves the corners (±1, ±1) in XZ to ±√2, so both width and depth
            // become 2√2 ≈ 2.8284. Rotating only Min and Max would collapse one of these extents
            // to zero, so the result proves that every corner is transformed.
            var turned = box.Transform(Matrix.RotationByYGenerate(45));
            Assert.Equal(2 * Math.Sqrt(2), turned.Width, 4);
            Assert.Equal(2 * Math.Sqrt(2), turned.Depth, 4);
        }

        [Fact]
        public void BoundingBox_Default_GrowsToWhatIsAdded()
        {
            // A default box takes on exactly the first box added to it. Size 3 matches the Z
            // extent 8 − 5, the largest of the extents 1, 2 and 3.
            var box = new BoundingBox();
            box.Add(new BoundingBox(new Vector3(5f, 5f, 5f), new Vector3(6f, 7f, 8f)));

            Assert.Equal(new Vector3(5f, 5f, 5f), box.Min);
            Assert.Equal(3f, box.Size);
            Assert.Equal(new BoundingBox().GetHashCode(), new BoundingBox().GetHashCode());
        }

        [Fact]
        public void Plane_UnderMatrix_KeepsCartesianForm()
        {
            // The normal has length 2, yet Distance is −5 and b is −1, so both use the unit
            // normal: −(0, 0, 1) · (0, 0, 5) = −5.
            var plane = new Plane(new Vector3(0f, 0f, 5f), new Vector3(0f, 0f, 2f));
            var m = Matrix.Translation(0, 0, 1) * Matrix.RotationByXGenerate(90);

            var moved = new Plane(m.TransformPoint(plane.Position), m.TransformVector(plane.Normal));
            moved.GetParametersInCartesionForm(out var a, out var b, out var c, out var d);

            Assert.Equal(-5f, plane.Distance);
            Assert.Equal(-1f, b, 5);
            Assert.Equal(0f, c, 5);
            // d stays −5 because, after the rotation turns the normal to −Y, the Z translation
            // runs along the plane rather than along its normal.
            Assert.Equal(-5f, d, 5);
            Assert.NotEqual(plane, moved);
        }
    }
}
