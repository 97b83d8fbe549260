/*
 * Converts lengths between meters and a chosen display unit and holds that unit's label, decimal
 * count, step sizes and upper limit. Changing the unit through Type or SetType reruns Initialize,
 * which sets the conversion factor first and then derives MaxValue from it as 100 meters expressed
 * in the new unit. UnitsChanged wraps a UnitsData instance as a message.
 */
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class UnitsData
    {
        /// <summary>
        /// Starts at Meters to match the constructor's values; SetType returns early when the type
        /// is unchanged, so this field and the constructor must agree or a switch to the initial
        /// type would be skipped.
        /// </summary>
        private UnitType _type = UnitType.Meters;
        private double _toMeters;

        private const double MaxMeters = 100.0;

        public UnitType Type { get { return _type; } set { SetType(value); } }

        public string Name { get; private set; }
        public int Decimals { get; private set; }
        public double MinorDelta { get; private set; }
        public double MajorDelta { get; private set; }

        public double MaxValue { get; private set; }

        public UnitsData()
        {
            Initialize("m", 1.0, 3, 0.001, 0.1);
        }

        public void SetType(UnitType type)
        {
            if (_type == type)
                return;
            _type = type;
            switch (type)
            {
                case UnitType.Millimeters:
                    Initialize("mm", 0.001, 1, 0.1, 1);
                    break;

                case UnitType.Centimeters:
                    Initialize("cm", 0.01, 2, 0.01, 0.1);
                    break;

                case UnitType.Meters:
                    Initialize("m", 1.0, 3, 0.001, 0.1);
                    break;

                case UnitType.Inches:
                    Initialize("inches", 0.0254, 3, 0.001, 0.1);
                    break;

                case UnitType.Feet:
                    Initialize("feet", 0.3048, 3, 0.001, 0.1);
                    break;
            }
        }

        public double FromMeters(double v)
        {
            // Divides by the meters-per-unit factor; for example 100 m in inches is 100 / 0.0254 ≈
            // 3937.0.
            return v / _toMeters;
        }

        public double ToMeters(double v)
        {
            return v * _toMeters;
        }

        private void Initialize(string name, double toMeters, int decimals, double minorDelta, double majorDelta)
        {
            Name = name;
            _toMeters = toMeters;
            Decimals = decimals;
            MinorDelta = minorDelta;
            MajorDelta = majorDelta;
            // Must follow the assignment of _toMeters, since FromMeters reads it; for feet
            // MaxValue becomes 100 / 0.3048 ≈ 328.08.
            MaxValue = FromMeters(UnitsData.MaxMeters);
        }
    }

    public class UnitsChanged
    {
        public UnitsData Units { get; }

        public UnitsChanged(UnitsData units)
        {
            Units = units;
        }
    }
}
