/*
 * Holds output level adjustments: State selects no adjustment, black-and-white or per-channel RGB,
 * and five doubles hold the black, white, red, green and blue levels. By default State is None,
 * black is 0 and the other four levels are 100. The copy constructor passes every field to the
 * full constructor. Equals returns false for null and compares every field exactly.
 */
using LANLETRA.ProRender.Framework.Localization;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// The enum is backed by Int16 with explicit values, so each member keeps its number 0, 1 or 2
    /// even if the members are reordered.
    /// </summary>
    public enum OutputLevelsType : Int16
    {
        [LocalizedDescription("OutputLevelsTypeNone")]
        None = 0,

        [LocalizedDescription("OutputLevelsTypeBlackWhite")]
        BlackWhite = 1,

        [LocalizedDescription("OutputLevelsTypeRgb")]
        Rgb = 2
    }

    public class OutputLevelsData : IEquatable<OutputLevelsData>
    {
        public OutputLevelsType State;

        public double BlackLevel;
        public double WhiteLevel;
        public double RedLevel;
        public double GreenLevel;
        public double BlueLevel;

        public OutputLevelsData()
        {
            State = OutputLevelsType.None;

            BlackLevel = 0;
            WhiteLevel = 100;
            RedLevel = 100;
            GreenLevel = 100;
            BlueLevel = 100;
        }

        public OutputLevelsData(OutputLevelsType state, double blackLevel, double whiteLevel, double redLevel, double greenLevel, double blueLevel)
        {
            State = state;

            BlackLevel = blackLevel;
            WhiteLevel = whiteLevel;
            RedLevel = redLevel;
            GreenLevel = greenLevel;
            BlueLevel = blueLevel;
        }

        public OutputLevelsData(OutputLevelsData other) : this(other.State, other.BlackLevel, other.WhiteLevel, other.RedLevel, other.GreenLevel, other.BlueLevel)
        {}

        public bool Equals(OutputLevelsData other)
        {
            if (other == null) return false;

            return State == other.State &&
                   BlackLevel == other.BlackLevel && WhiteLevel == other.WhiteLevel &&
                   RedLevel == other.RedLevel &&
                   GreenLevel == other.GreenLevel &&
                   BlueLevel == other.BlueLevel;
        }
    }

}
