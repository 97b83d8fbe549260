using Newtonsoft.Json;
using System;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data object for all post effects
    /// </summary>
    public class PostEffectsData : IEquatable<PostEffectsData>
    {
        /// <summary>
        /// White Balance settings
        /// </summary>
        public WhiteBalanceData WhiteBalance { get; private set; }
        /// <summary>
        /// Gamma correction settings
        /// </summary>
        public GammaCorrectionData GammaCorrection { get; private set; }
        /// <summary>
        /// Tone mapping settings
        /// </summary>
        public ToneMappingData ToneMapping { get; private set; }
        /// <summary>
        /// Bloom settings
        /// </summary>
        public BloomData Bloom { get; private set; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public PostEffectsData()
        {
            // Starts with white balance off, in sRGB at 6500 and with gamma 1.0, so a fresh object
            // leaves the image unchanged until a setting is switched on.
            WhiteBalance = new WhiteBalanceData(false, ColorSpace.SRGB, 6500.0);
            GammaCorrection = new GammaCorrectionData(1.0);
            // The tone mapping and bloom defaults come from those classes' own parameterless
            // constructors, so a change to their defaults shows up here as well.
            ToneMapping = new ToneMappingData();
            Bloom = new BloomData();
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public PostEffectsData(PostEffectsData other) : this()
        {
            // The chained this() call fills every member first, so when Set returns early on a
            // null source the copy keeps the defaults and holds no null members.
            Set(other);
        }

        /// <summary>
        /// Set post effects data
        /// </summary>
        /// <param name="other">Other data</param>
        public void Set(PostEffectsData other)
        {
            // A null source is ignored and leaves the current settings in place, with no
            // exception.
            if (other == null)
            {
                return;
            }

            // Each member is rebuilt from the source, so the two objects share no nested instance
            // and later edits to one never reach the other. The nested copy constructors
            // dereference their argument, so a source whose members are null would throw here.
            WhiteBalance = new WhiteBalanceData(other.WhiteBalance);
            GammaCorrection = new GammaCorrectionData(other.GammaCorrection);
            ToneMapping = new ToneMappingData(other.ToneMapping);
            Bloom = new BloomData(other.Bloom);
        }

        /// <summary>
        /// Copy method
        /// </summary>
        /// <returns>Copied data</returns>
        public PostEffectsData Copy()
        {
            return new PostEffectsData(this);
        }

        /// <summary>
        /// Serialize to JSON
        /// </summary>
        /// <param name="formatted">Is JSON need to be formatted</param>
        /// <returns>JSON representing post effects data</returns>
        public string Serialize(bool formatted = false)
        {
            // Only public members are written, the nested settings among them. Because of the
            // private setters, reading this JSON back into an existing instance may not restore
            // the nested members unless the serializer settings allow non-public setters.
            return JsonConvert.SerializeObject(this, formatted ? Formatting.Indented : Formatting.None);
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if other object is equal</returns>
        public bool Equals(PostEffectsData other)
        {
            // Compares value by value through every nested settings object. Equals(object) and
            // GetHashCode are not overridden, so hash-based collections and == still use reference
            // identity.
            return other != null &&
                   this.WhiteBalance.Equals(other.WhiteBalance) &&
                   this.GammaCorrection.Equals(other.GammaCorrection) &&
                   this.ToneMapping.Equals(other.ToneMapping) &&
                   this.Bloom.Equals(other.Bloom);
        }
    }

    /// <summary>
    /// White balance convetion settings
    /// </summary>
    public class WhiteBalanceData : IEquatable<WhiteBalanceData>
    {
        /// <summary>
        /// White balance conversion enable flag
        /// </summary>
        public bool Enabled;

        /// <summary>
        /// Color space
        /// </summary>
        public ColorSpace ColorSpace;

        /// <summary>
        /// Color temperature
        /// </summary>
        public double ColorTemperature;

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="enabled">White balance enabled flag</param>
        /// <param name="colorSpace">Color space</param>
        /// <param name="colorTemperature">Color temperature</param>
        public WhiteBalanceData(bool enabled, ColorSpace colorSpace, double colorTemperature)
        {
            // Stores the values as given, with no range checks. Callers must keep the temperature
            // and color space within what the renderer accepts.
            Enabled = enabled;
            this.ColorSpace = colorSpace;
            ColorTemperature = colorTemperature;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public WhiteBalanceData(WhiteBalanceData other) : this(other.Enabled, other.ColorSpace, other.ColorTemperature)
        {
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(WhiteBalanceData other)
        {
            // The doubles are compared exactly, so a temperature that has passed through
            // arithmetic or a text round trip can make two nearly identical settings compare
            // unequal.
            return other != null &&
                   Enabled == other.Enabled &&
                   ColorSpace == other.ColorSpace &&
                   ColorTemperature == other.ColorTemperature;
        }
    }

    /// <summary>
    /// Gamma correction settings
    /// </summary>
    public class GammaCorrectionData : IEquatable<GammaCorrectionData>
    {
        /// <summary>
        /// Gamma correction value
        /// </summary>
        public double DisplayGamma;

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="displayGamma">Gamma correction value</param>
        public GammaCorrectionData(double displayGamma)
        {
            // No range check is made. The default of 1.0 set by PostEffectsData leaves the image
            // unchanged.
            DisplayGamma = displayGamma;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Copied value</param>
        public GammaCorrectionData(GammaCorrectionData other) : this(other.DisplayGamma)
        {
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other value</param>
        /// <returns>True if equal</returns>
        public bool Equals(GammaCorrectionData other)
        {
            // Exact double comparison; even a tiny difference in the gamma counts as a change.
            return other != null &&
                   this.DisplayGamma == other.DisplayGamma;
        }
    }

    /// <summary>
    /// Tone mapping settings
    /// </summary>
    public class ToneMappingData : IEquatable<ToneMappingData>
    {
        /// <summary>
        /// Tone mapping type
        /// </summary>
        public ToneMappingType Type;

        /// <summary>
        /// Reinhard tone mapping settings
        /// </summary>
        public ReinhardToneMappingData Reinhard { get; private set; }

        /// <summary>
        /// Photolinear tone mapping settings 
        /// </summary>
        public PhotolinearToneMappingData Photolinear { get; private set; }

        /// <summary>
        /// Simple tone mapping settings
        /// </summary>
        public SimpleToneMappingData Simple { get; private set; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public ToneMappingData()
        {
            // Tone mapping starts as None, yet each method's parameters are still created, so
            // switching Type never finds a null parameter object.
            Type = ToneMappingType.None;
            Reinhard = new ReinhardToneMappingData(10.0, 0.1, 1.0);
            Photolinear = new PhotolinearToneMappingData(20.0, 0.01, 2.0);
            Simple = new SimpleToneMappingData(0.0, 1.0);
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public ToneMappingData(ToneMappingData other)
        {
            // Type and all three parameter sets are copied, including those of methods not
            // selected now, so switching the method on a copy restores the earlier values.
            Type = other.Type;
            Reinhard = new ReinhardToneMappingData(other.Reinhard);
            Photolinear = new PhotolinearToneMappingData(other.Photolinear);
            Simple = new SimpleToneMappingData(other.Simple);
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(ToneMappingData other)
        {
            // The parameters of methods not selected also count, so two objects that render the
            // same can still compare unequal.
            return other != null &&
                this.Type == other.Type &&
                Reinhard.Equals(other.Reinhard) &&
                Photolinear.Equals(other.Photolinear) &&
                Simple.Equals(other.Simple);
        }
    }

    /// <summary>
    /// Reinhard tone mapping method settings
    /// </summary>
    public class ReinhardToneMappingData : IEquatable<ReinhardToneMappingData>
    {
        /// <summary>
        /// Burn value
        /// </summary>
        public double Burn;

        /// <summary>
        /// Pre-scale value
        /// </summary>
        public double PreScale;

        /// <summary>
        /// Post-scale value
        /// </summary>
        public double PostScale;

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="burn">Burn value</param>
        /// <param name="preScale">Pre-scale value</param>
        /// <param name="postScale">Post-scale value</param>
        public ReinhardToneMappingData(double burn, double preScale, double postScale)
        {
            // No validation; the values are stored as given.
            Burn = burn;
            PreScale = preScale;
            PostScale = postScale;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public ReinhardToneMappingData(ReinhardToneMappingData other) : this(other.Burn, other.PreScale, other.PostScale)
        {
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(ReinhardToneMappingData other)
        {
            // Exact double comparison of all three factors.
            return other != null &&
                   Burn == other.Burn &&
                   PreScale == other.PreScale &&
                   PostScale == other.PostScale;
        }
    }

    /// <summary>
    /// Photolinear tone mapping method settings
    /// </summary>
    public class PhotolinearToneMappingData : IEquatable<PhotolinearToneMappingData>
    {
        /// <summary>
        /// Camera sensivitiy
        /// </summary>
        public double Sensitivity;

        /// <summary>
        /// Camera exposure
        /// </summary>
        public double Exposure;

        /// <summary>
        /// Camera F-stop
        /// </summary>
        public double FStop;

        /// <summary>
        /// Initialization constructor 
        /// </summary>
        /// <param name="sensitivity">Camera sensitivity</param>
        /// <param name="exposure">Camera exposure</param>
        /// <param name="fStop">Camera F-stop</param>
        public PhotolinearToneMappingData(double sensitivity, double exposure, double fStop)
        {
            // No validation; the values are stored as given.
            Sensitivity = sensitivity;
            Exposure = exposure;
            FStop = fStop;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public PhotolinearToneMappingData(PhotolinearToneMappingData other) : this(other.Sensitivity, other.Exposure, other.FStop)
        {
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(PhotolinearToneMappingData other)
        {
            // Exact double comparison of all three factors.
            return other != null &&
                   Sensitivity == other.Sensitivity &&
                   Exposure == other.Exposure &&
                   FStop == other.FStop;
        }
    }

    /// <summary>
    /// Simple tone mapping method settings
    /// </summary>
    public class SimpleToneMappingData : IEquatable<SimpleToneMappingData>
    {
        /// <summary>
        /// Camera exposure
        /// </summary>
        public double Exposure;

        /// <summary>
        /// Contrast factor
        /// </summary>
        public double Contrast;

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public SimpleToneMappingData(SimpleToneMappingData other) : this(other.Exposure, other.Contrast)
        {
        }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="exposure">Camera exposure</param>
        /// <param name="contrast">Contrast factor</param>
        public SimpleToneMappingData(double exposure, double contrast)
        {
            // No validation; the values are stored as given.
            Exposure = exposure;
            Contrast = contrast;
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(SimpleToneMappingData other)
        {
            // Exact double comparison of both factors.
            return other != null &&
                   Exposure == other.Exposure &&
                   Contrast == other.Contrast;
        }
    }

    /// <summary>
    /// Bloom post effect data
    /// </summary>
    public class BloomData : IEquatable<BloomData>
    {
        /// <summary>
        /// Effect enabled flag
        /// </summary>
        public bool Enabled;

        /// <summary>
        /// Radius factor
        /// </summary>
        public double Radius;

        /// <summary>
        /// Threshold factor
        /// </summary>
        public double Threshold;

        /// <summary>
        /// Weight factor
        /// </summary>
        public double Weight;

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public BloomData()
        {
            // Bloom starts off. The factors of 1.0 only apply once Enabled is set.
            Enabled = false;
            Radius = 1.0;
            Threshold = 1.0;
            Weight = 1.0;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other data</param>
        public BloomData(BloomData other) : this(other.Enabled, other.Radius, other.Threshold, other.Weight)
        {
        }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="enabled">Effect enabled flag</param>
        /// <param name="radius">Radius factor</param>
        /// <param name="threshold">Threshold factor</param>
        /// <param name="weight">Weight factor</param>
        public BloomData(bool enabled, double radius, double threshold, double weight)
        {
            Enabled = enabled;
            Radius = radius;
            Threshold = threshold;
            Weight = weight;
        }

        /// <summary>
        /// Set values from other data
        /// </summary>
        /// <param name="other">Other data</param>
        public void Set(BloomData other)
        {
            // Updates this instance in place, unlike the copy constructor, so anyone holding a
            // reference sees the new values. A null argument throws.
            Enabled = other.Enabled;
            Radius = other.Radius;
            Threshold = other.Threshold;
            Weight = other.Weight;
        }

        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="other">Other data</param>
        /// <returns>True if equal</returns>
        public bool Equals(BloomData other)
        {
            // The factors are compared even while bloom is disabled.
            return other != null &&
                   this.Enabled == other.Enabled &&
                   this.Radius == other.Radius &&
                   this.Threshold == other.Threshold &&
                   this.Weight == other.Weight;
        }
    }

    /// <summary>
    /// Post Effects data changed event data
    /// </summary>
    public class PostEffectsDataChanged
    {
        /// <summary>
        /// Post effects data
        /// </summary>
        public PostEffectsData Data { get; }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        /// <param name="data">Post effects data</param>
        public PostEffectsDataChanged(PostEffectsData data)
        {
            // Keeps the reference it is given. A handler sees later changes to that object unless
            // the sender passes in a Copy().
            Data = data;
        }
    }
}
