/*
 * Describes a turntable animation in which either the camera or the model turns from StartAngle to
 * EndAngle; elevation, height, distance, focal length and duration are further settings. By
 * default the camera turns from 0 to 360, with elevation 30, height 0, distance 1, focal length 35
 * and duration 10.
 */
using LANLETRA.ProRender.Framework.Localization;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum TurntableType
    {
        [LocalizedDescription("TurntableRotateCameraDescription")]
        RotateCamera,

        [LocalizedDescription("TurntableRotateModelDescription")]
        RotateModel
    }

    public class TurntableData : IEquatable<TurntableData>
    {
        public TurntableType Type;

        public double StartAngle;
        public double EndAngle;

        public double Elevation;
        public double Height;
        public double Distance;

        public double FocalLength;

        public double Duration;

        /// <summary>
        /// Set to true by the default constructor, then copied and compared like every other field;
        /// nothing in this class sets it to false.
        /// </summary>
        public bool IsDefault;

        public TurntableData()
        {
            Type = TurntableType.RotateCamera;

            StartAngle = 0;
            EndAngle = 360;

            Elevation = 30;
            Height = 0;
            Distance = 1;

            FocalLength = 35;

            Duration = 10;

            IsDefault = true;
        }

        /// <summary>
        /// Copies every field, IsDefault included, so a copy of untouched defaults still reports
        /// itself as default.
        /// </summary>
        public TurntableData(TurntableData other)
        {
            Type = other.Type;

            StartAngle = other.StartAngle;
            EndAngle = other.EndAngle;

            Elevation = other.Elevation;
            Height = other.Height;
            Distance = other.Distance;

            FocalLength = other.FocalLength;

            Duration = other.Duration;

            IsDefault = other.IsDefault;
        }

        public bool Equals(TurntableData other)
        {
            return Type == other.Type &&
                   StartAngle == other.StartAngle &&
                   EndAngle == other.EndAngle &&
                   Elevation == other.Elevation &&
                   Height == other.Height &&
                   Distance == other.Distance &&
                   FocalLength == other.FocalLength &&
                   Duration == other.Duration &&
                   IsDefault == other.IsDefault;
        }
    }
}
