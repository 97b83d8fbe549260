/*
 * Five length units with implicit values 0 to 4; Millimeters is value 0.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum UnitType
    {
        Millimeters,
        Centimeters,
        Meters,
        Inches,
        Feet
    }
}
