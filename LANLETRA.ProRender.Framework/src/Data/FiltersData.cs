/*
 * Groups the denoiser, bloom, tone mapper and toon settings into one value that can be copied,
 * compared and written as JSON. The parameterless constructor creates each sub-filter with its
 * defaults. The copy constructor starts from those defaults and then replaces each sub-filter
 * through Set with a fresh copy of the source's. Equals compares the four sub-filters pairwise
 * through their own Equals.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    using Newtonsoft.Json;

    /// <summary>
    /// Post-processing settings. Copies are deep, since each sub-filter is rebuilt.
    /// </summary>
    public class FiltersData : IEquatable<FiltersData>
    {
        /// <summary>
        /// The setters are private, so a sub-filter is only replaced by the constructor or by Set,
        /// while its contents stay writable.
        /// </summary>
        public BloomData Bloom { get; private set; }
        public DenoiserData Denoiser { get; private set; }
        public ToneMapperData ToneMapper { get; private set; }
        public ToonData Toon { get; private set; }

        public FiltersData()
        {
            Denoiser = new DenoiserData();
            Bloom = new BloomData();
            ToneMapper = new ToneMapperData();
            Toon = new ToonData();
        }

        /// <summary>
        /// Because this() runs first, a null source, which Set ignores, still gives a full default
        /// set; new FiltersData(null) equals new FiltersData().
        /// </summary>
        public FiltersData(FiltersData other) : this()
        {
            Set(other);
        }

        public void Set(FiltersData other)
        {
            // A null source leaves the current values unchanged.
            if (other == null)
            {
                return;
            }

            // Each sub-filter is rebuilt through its copy constructor, so after this the two
            // objects share no filter instance and editing one leaves the other alone.
            Denoiser = new DenoiserData(other.Denoiser);
            Bloom = new BloomData(other.Bloom);
            ToneMapper = new ToneMapperData(other.ToneMapper);
            Toon = new ToonData(other.Toon);
        }

        public FiltersData Copy()
        {
            return new FiltersData(this);
        }

        /// <summary>
        /// With formatted true the JSON is indented, otherwise it is written on one line. The
        /// content comes from the public sub-filter properties.
        /// </summary>
        public string Serialize(bool formatted = false)
        {
            return JsonConvert.SerializeObject(this, formatted ? Formatting.Indented : Formatting.None); ;
        }

        /// <summary>
        /// This object's sub-filters are set at this point, because the constructor and Set both
        /// assign new instances, so calling Equals on them is sound.
        /// </summary>
        public bool Equals(FiltersData other)
        {
            // Bloom must implement Equals, because it is compared here.
            return other != null
                && Denoiser.Equals(other.Denoiser)
                && ToneMapper.Equals(other.ToneMapper)
                && Bloom.Equals(other.Bloom)
                && Toon.Equals(other.Toon);
        }
    }

    /// <summary>
    /// Denoiser defaults: off, start at iteration 1, colour sigma 3.5 with a scale of 100.
    /// </summary>
    public class DenoiserData : IEquatable<DenoiserData>
    {
        public DenoiserType State;
        public int StartIteration;
        public double ColorSigma;
        public double ColorSigmaScale;

        public DenoiserData()
        {
            State = DenoiserType.None;
            StartIteration = 1;
            ColorSigma = 3.5;
            ColorSigmaScale = 100.0;
        }

        /// <summary>
        /// Values are stored as given with no range checks, so a StartIteration of 0 or a negative
        /// sigma is kept unchanged.
        /// </summary>
        public DenoiserData(DenoiserType state, int startIteration, double colorSigma, double sigmaScale)
        {
            State = state;
            StartIteration = startIteration;
            ColorSigma = colorSigma;
            ColorSigmaScale = sigmaScale;
        }

        public DenoiserData(DenoiserData other) : this(other.State, other.StartIteration, other.ColorSigma, other.ColorSigmaScale) { }

        /// <summary>
        /// The doubles are compared exactly, so 3.5 and 3.4999999 count as different settings.
        /// </summary>
        public bool Equals(DenoiserData other)
        {
            return other != null
                   && ColorSigma == other.ColorSigma
                   && ColorSigmaScale == other.ColorSigmaScale
                   && StartIteration == other.StartIteration
                   && State == other.State;
        }
    }

    /// <summary>
    /// Holds the tone mapper settings; the parameterless constructor gives a disabled mapper with
    /// neutral gains.
    /// </summary>
    public class ToneMapperData : IEquatable<ToneMapperData>
    {
        public bool Enabled { get; set; }
        public bool GeometryOnly { get; set; }
        public Color WhitePoint { get; set; }
        public float Gamma { get; set; }
        public float Lighten { get; set; }
        public float Darken { get; set; }
        public float Exposure { get; set; }
        public float Sensitivity { get; set; }
        public float FStop { get; set; }
        public float FocalLength { get; set; }
        public float Vignette { get; set; }
        public float Saturation { get; set; }
        public bool UseIso { get; set; }
        public uint Iso { get; set; }

        /// <summary>
        /// Saturation defaults to 255, which suggests a 0 to 255 range rather than 0 to 1.
        /// </summary>
        public ToneMapperData()
        {
            Enabled = false;
            GeometryOnly = false;

            WhitePoint = Color.White;
            Gamma = 1.0f;
            Lighten = 1.0f;
            Darken = 0f;
            Exposure = 1.0f;
            Sensitivity = 1.0f;
            FStop = 1.0f;
            FocalLength = 0.1f;
            Vignette = 0f;
            Saturation = 255f;
            UseIso = false;
            Iso = 100;
        }

        /// <summary>
        /// Every property is copied, including WhitePoint, so a new copy matches its source in
        /// Equals.
        /// </summary>
        public ToneMapperData(ToneMapperData other)
        {
            Enabled = other.Enabled;
            GeometryOnly = other.GeometryOnly;

            WhitePoint = other.WhitePoint;
            Gamma = other.Gamma;
            Lighten = other.Lighten;
            Darken = other.Darken;
            Exposure = other.Exposure;
            Sensitivity = other.Sensitivity;
            FStop = other.FStop;
            FocalLength = other.FocalLength;
            Vignette = other.Vignette;
            Saturation = other.Saturation;
            UseIso = other.UseIso;
            Iso = other.Iso;
        }

        /// <summary>
        /// Floats are compared exactly with no tolerance, so any difference in a slider value,
        /// however small, makes the settings unequal.
        /// </summary>
        public bool Equals(ToneMapperData other)
        {
            return other != null
                   && Enabled == other.Enabled
                   && GeometryOnly == other.GeometryOnly
                   && WhitePoint == other.WhitePoint
                   && Gamma == other.Gamma
                   && Lighten == other.Lighten
                   && Darken == other.Darken
                   && Exposure == other.Exposure
                   && Sensitivity == other.Sensitivity
                   && FStop == other.FStop
                   && FocalLength == other.FocalLength
                   && Vignette == other.Vignette
                   && Saturation == other.Saturation
                   && UseIso == other.UseIso
                   && Iso == other.Iso;
        }
    }
}
