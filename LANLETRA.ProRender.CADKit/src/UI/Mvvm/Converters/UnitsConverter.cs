/*
 * WPF converter that shows values stored in meters in the display units of Units and converts
 * edits back to meters. A ConverterParameter, when given, scales the displayed value. With no
 * Units set, values pass through unchanged.
 */
using System.Globalization;
using System.Windows.Data;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.UI.Mvvm.Converters
{
    class UnitsConverter : IValueConverter
    {
        public UnitsData Units { get; set; }

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (Units == null)
            {
                return value;
            }

            double doubleValue = System.Convert.ToDouble(value);
            // Example with a parameter of 100: a stored 2 m shows as FromMeters(2) × 100, and
            // ConvertBack divides by 100 before converting to meters, so the two round-trip.
            double doubleParameter = parameter == null ? 1.0 : System.Convert.ToDouble(parameter);

            return Units.FromMeters(doubleValue) * doubleParameter;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (Units == null)
            {
                return value;
            }

            double doubleValue = System.Convert.ToDouble(value);
            double doubleParameter = parameter == null ? 1.0 : System.Convert.ToDouble(parameter);

            return Units.ToMeters(doubleValue) / doubleParameter;
        }
    }
}
