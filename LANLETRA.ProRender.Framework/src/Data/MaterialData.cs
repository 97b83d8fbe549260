using System;
using System.Linq;
using LANLETRA.ProRender.Framework.Extensions;
using Color = LANLETRA.ProRender.Framework.Maths.Color;
using Vector3 = LANLETRA.ProRender.Framework.Maths.Vector3;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Class to store material data with its textures. This class is mostly used to convert materials from the
    /// .obj UI Tool materials, and to convert textures from materials coming from a XML file.
    /// </summary>
    public class MaterialData : IEquatable<MaterialData>
    {
        /// <summary>
        /// Identifier of the material
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Name of the material
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// XML file if the material data comes from an XML file, containing a XML graph of shaders and textures
        /// </summary>
        public string XmlData { get; set; }

        /// <summary>
        /// XML file path if a template is needed to process the data
        /// </summary>
        public string XmlTemplatePath { get; set; }

        /// <summary>
        /// Indicates if a template is needed to process the data
        /// </summary>
        public bool HasXmlTemplate => !string.IsNullOrEmpty(XmlTemplatePath);

        /// <summary>
        /// File containing material data if the material data comes from an OSL file or any other type of file
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Indicates if the material has a file
        /// </summary>
        public bool HasFile => !string.IsNullOrEmpty(FilePath);

        /// <summary>
        /// Type of the file
        /// </summary>
        public MaterialFileType FileType { get; set; }

        // Material data start

        /// <summary>
        /// Weight of the diffuse light reflected by the material
        /// </summary>
        public float DiffuseWeight { get; set; } = 1.0f;

        /// <summary>
        /// Color of the diffuse
        /// </summary>
        public Color DiffuseColor { get; set; } = Color.White;

        /// <summary>
        /// Roughness of the diffuse aspect
        /// </summary>
        public float DiffuseRoughness { get; set; }

        /// <summary>
        /// Weight of the reflection
        /// </summary>
        public float ReflectionWeight { get; set; }

        /// <summary>
        /// Color of the reflection
        /// </summary>
        public Color ReflectionColor { get; set; } = Color.White;

        /// <summary>
        /// Flag indicating whether the color of the reflection is the same as the diffuse color
        /// </summary>
        public bool ReflectionColorIsDiffuse { get; set; }

        /// <summary>
        /// Roughness of the reflection
        /// </summary>
        public float ReflectionRoughness { get; set; }

        /// <summary>
        /// Anisotropy of the reflection
        /// </summary>
        public float ReflectionAnisotropy { get; set; }

        /// <summary>
        /// Rotation of the anisotropy of the reflection
        /// </summary>
        public float ReflectionAnisotropyRotation { get; set; }

        /// <summary>
        /// Value indicating is the reflection reflects a metallic aspect
        /// </summary>
        public bool ReflectionIsMetallic { get; set; }

        /// <summary>
        /// Intensity of the metallic aspect of the reflection
        /// </summary>
        public float ReflectionMetalness { get; set; }

        /// <summary>
        /// Index of refraction of the reflection
        /// </summary>
        public float ReflectionIor { get; set; } = 1.5f;

        /// <summary>
        /// Reflectance of the reflection
        /// </summary>
        public float Reflectance { get; set; }

        /// <summary>
        /// Value that represents a multiplication of the reflectance
        /// </summary>
        public float ReflectanceMultiplier
        {
            get
            {
                // This is written as !(x < 1.5) so that a NaN index also returns 1. An IOR of 1.5
                // or above gives 1, 1.25 gives 0.5 and 1.0 gives 0. Below 1 the result is
                // negative, for example 0.75 gives -0.5.
                if (!(ReflectionIor < 1.5f))
                {
                    return 1f;
                }

                return (ReflectionIor - 1f) * 2f;
            }
        }

        /// <summary>
        /// Weight of the refraction
        /// </summary>
        public float RefractionWeight { get; set; }

        /// <summary>
        /// Color of the refraction
        /// </summary>
        public Color RefractionColor { get; set; } = Color.White;

        /// <summary>
        /// Roughness of the refraction
        /// </summary>
        public float RefractionRoughness { get; set; }

        /// <summary>
        /// Flag indicating if the surface is a thin surface
        /// </summary>
        public bool RefractionIsThinSurface { get; set; }

        /// <summary>
        /// Index of refraction of the refraction
        /// </summary>
        public float RefractionIor { get; set; } = 1.5f;

        /// <summary>
        /// Color of the refraction absorption
        /// </summary>
        public Color RefractionAbsoprtionColor { get; set; } = Color.White;

        /// <summary>
        /// Distance of the refraction absorption
        /// </summary>
        public float RefractionAbsoprtionDistance { get; set; } = 1f;

        /// <summary>
        /// Flag indicating if caustics are enabled
        /// </summary>
        public bool RefractionCaustics { get; set; }

        /// <summary>
        /// Weight of the coating
        /// </summary>
        public float CoatingWeight { get; set; }

        /// <summary>
        /// Color of the coating
        /// </summary>
        public Color CoatingColor { get; set; } = Color.White;

        /// <summary>
        /// Tint of the coating
        /// </summary>
        public Color CoatingTint { get; set; } = Color.White;

        /// <summary>
        /// Roughness of the coating
        /// </summary>
        public float CoatingRoughness { get; set; }

        /// <summary>
        /// Index of refraction of the coating
        /// </summary>
        public float CoatingIor { get; set; } = 1.5f;

        /// <summary>
        /// Flag indicating if the coating is metallic
        /// </summary>
        public bool CoatingIsMetallic { get; set; }

        /// <summary>
        /// Intensity of the metalness of the coating
        /// </summary>
        public float CoatingMetalness { get; set; }

        /// <summary>
        /// Weight of the emission
        /// </summary>
        public float EmissionWeight { get; set; }

        /// <summary>
        /// Color of the emission
        /// </summary>
        public Color EmissionColor { get; set; } = Color.White;

        /// <summary>
        /// Flag indicating if the emission color is the same as the diffuse color
        /// </summary>
        public bool EmissionColorIsDiffuse { get; set; } = true;

        /// <summary>
        /// Flag indicating if the triangle is double sided, therefore will emit and display in both sides
        /// </summary>
        public bool EmissionIsDoubleSided { get; set; }

        /// <summary>
        /// Intensity of the emission
        /// </summary>
        public float EmissionIntensity { get; set; } = 1f;

        /// <summary>
        /// Weight of the subsurface scattering
        /// </summary>
        public float SssWeight { get; set; }

        /// <summary>
        /// Color of the subsurface scattering
        /// </summary>
        public Color SssScatterColor { get; set; } = Color.White;

        /// <summary>
        /// Scatter distance of the subsurface scattering
        /// </summary>
        public float SssScatterDistance { get; set; } = 1f;

        /// <summary>
        /// Scatter direction of the subsurface scattering
        /// </summary>
        public float SssScatterDirection { get; set; }

        /// <summary>
        /// Flag indicating if multiscattering is activated
        /// </summary>
        public bool SssIsMultiscatter { get; set; } = true;

        /// <summary>
        /// Weight of the backscatter
        /// </summary>
        public float BackScatterWeight { get; set; }

        /// <summary>
        /// Color of the backscatter
        /// </summary>
        public Color BackScatterColor { get; set; } = Color.White;

        /// <summary>
        /// Intensity of the transparency
        /// </summary>
        public float Transparency { get; set; }

        /// <summary>
        /// Flag indicating if the image for the transparency should be inverted
        /// </summary>
        public bool TransparencyIsInverted { get; set; }

        /// <summary>
        /// Indicates whether the material is completely transparent
        /// </summary>
        public bool IsCompletelyTransparent
        {
            get
            {
                // This agrees with Opacity <= 0 in both modes. Transparency 1 when not inverted,
                // or 0 when inverted, both give an opacity of 0.
                if (!TransparencyIsInverted)
                {
                    return Transparency >= 1f;
                }
                else
                {
                    return Transparency <= 0f;
                }
            }
        }

        /// <summary>
        /// Opacity is not clamped. When not inverted, Transparency 0.3 gives 0.7 and Transparency
        /// 1.2 gives -0.2. When inverted, the value passes through unchanged.
        /// </summary>
        public float Opacity
        {
            get
            {
                if (!TransparencyIsInverted)
                {
                    return 1f - Transparency;
                }
                else
                {
                    return Transparency;
                }
            }
        }

        /// <summary>
        /// Flag indicating if the bump image is a bump map image
        /// </summary>
        public bool BumpIsNormal { get; set; } = true;

        /// <summary>
        /// Intensity of the bump
        /// </summary>
        public float BumpStrength { get; set; } = 1.0f;

        /// <summary>
        /// Flag indicating if the bump image is a displacement map
        /// </summary>
        public bool BumpIsDisplacement { get; set; }

        /// <summary>
        /// Color to show on the edges
        /// </summary>
        public Color EdgeColor { get; set; } = Color.Black;

        /// <summary>
        /// Number of toon shading steps; 0 gives flat shading
        /// </summary>
        public int Ramp { get; set; }

        /// <summary>
        /// Flag indicating if the material is metallic paint
        /// </summary>
        public bool IsMetallicPaint { get; set; }

        /// <summary>
        /// Flag indicating if metallic flakes should be added
        /// </summary>
        public bool EnableFlakes { get; set; }

        /// <summary>
        /// Size fo the flakes
        /// </summary>
        public float MetallicFlakeSize { get; set; }

        /// <summary>
        /// Angle of the flakes
        /// </summary>
        public float MetallicFlakeAngle { get; set; }

        /// <summary>
        /// Flag indicating if the material is thin film
        /// </summary>
        public bool IsThinFilm { get; set; }

        /// <summary>
        /// Index of refraction of the thin film
        /// </summary>
        public float ThinFilmIor { get; set; }

        /// <summary>
        /// Thickness of the thin film
        /// </summary>
        public float ThinFilmThickness { get; set; }

        /// <summary>
        /// Variation of the thickness of the thin film
        /// </summary>
        public float ThinFilmThicknessVariation { get; set; }

        /// <summary>
        /// Density of the UVs
        /// </summary>
        public float UvDensity { get; set; } = 1f;

        /// <summary>
        /// Scale of U on the image
        /// </summary>
        public float ScaleU { get; set; } = 1f;

        /// <summary>
        /// Scale of V on the image
        /// </summary>
        public float ScaleV { get; set; } = 1f;

        /// <summary>
        /// Size on the U axis of the image
        /// </summary>
        public float SizeU { get; set; } = 1f;

        /// <summary>
        /// Size on the V axis of the image
        /// </summary>
        public float SizeV { get; set; } = 1f;

        /// <summary>
        /// Intensity of the flakes
        /// </summary>
        public float FlakesIntensity { get; set; } = 1f;

        /// <summary>
        /// Bias applied to the edges
        /// </summary>
        public float EdgeBias { get; set; }

        /// <summary>
        /// Determines if the diffuse has any effect
        /// </summary>
        public bool HasDiffuse => DiffuseWeight > 0;

        /// <summary>
        /// Determines if the reflection has any effect
        /// </summary>
        public bool HasReflection => ReflectionWeight > 0;

        /// <summary>
        /// Determines if the refraction has any effect
        /// </summary>
        public bool HasRefraction => RefractionWeight > 0;

        /// <summary>
        /// Determines if the coating has any effect
        /// </summary>
        public bool HasCoating => CoatingWeight > 0;

        /// <summary>
        /// Determines if the emission has any effect
        /// </summary>
        public bool HasEmission => EmissionWeight > 0;

        /// <summary>
        /// Determines if the subsurface scattering has any effect
        /// </summary>
        public bool HasSss => SssWeight > 0;

        /// <summary>
        /// Determines if the backscatter has any effect
        /// </summary>
        public bool HasBackScatter => BackScatterWeight > 0;

        /// <summary>
        /// Determines if the transparency has any effect
        /// </summary>
        public bool HasTransparency => Transparency > 0 || TransparencyImage != null;

        /// <summary>
        /// Determines if the bump has any effect
        /// </summary>
        public bool HasBump => BumpImage != null;

        // Material data end

        // Image data start
        /// <summary>
        /// Image containing diffuse information
        /// </summary>
        public ImageData DiffuseColorImage { get; set; }

        /// <summary>
        /// Image containing reflection information
        /// </summary>
        public ImageData ReflectionColorImage { get; set; }

        /// <summary>
        /// Image containing roughness information
        /// </summary>
        public ImageData ReflectionRoughnessImage { get; set; }

        /// <summary>
        /// Image containing anisotropy information
        /// </summary>
        public ImageData ReflectionAnisotropyRotationImage { get; set; }

        /// <summary>
        /// Image containing metalness information
        /// </summary>
        public ImageData ReflectionMetalnessImage { get; set; }

        /// <summary>
        /// Image containing transparency information
        /// </summary>
        public ImageData TransparencyImage { get; set; }

        /// <summary>
        /// Image containing information of bumpiness
        /// </summary>
        public ImageData BumpImage { get; set; }

        /// <summary>
        /// Like every public property, this one takes part in the reflection-based Equals and
        /// GetHashCode.
        /// </summary>
        public bool UseSampleSize { get; set; } = false;
        // Image data end

        public static bool operator ==(MaterialData first, MaterialData second)
        {
            // The cast to object keeps this null test from re-entering the operator.
            if ((object)first == null)
            {
                return (object)second == null;
            }

            return first.Equals(second);
        }

        public static bool operator !=(MaterialData first, MaterialData second)
        {
            return !(first == second);
        }

        /// <summary>
        /// Properties are looked up by name at run time, and the name is case-sensitive. An unknown
        /// name makes GetProperty return null, so the GetValue call throws NullReferenceException.
        /// </summary>
        public object this[string propertyName]
        {
            get => typeof(MaterialData).GetProperty(propertyName).GetValue(this, null);
        }

        public override bool Equals(object obj)
        {
            if (obj is MaterialData)
            {
                return this.Equals((MaterialData)obj);
            }

            // The argument is not a MaterialData here, so reference equality is false for it, and
            // for null.
            return base.Equals(obj);
        }

        public bool Equals(MaterialData other)
        {
            // There is no reference shortcut, so even comparing an instance with itself walks
            // every property.
            if (other == null)
            {
                return false;
            }

            // GetProperties returns every public property, including computed ones such as
            // Opacity, HasBump and ReflectanceMultiplier. Any public property added later
            // automatically joins both equality and the hash.
            foreach (var s in this.GetType().GetProperties())
            {
                // The indexer is a property too. Calling GetValue on it without an index argument
                // throws TargetParameterCountException.
                if (s.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                // Values come back boxed. Floats therefore compare exactly, so 0.1f and 0.1000001f
                // differ. ImageData values go through its overridden Equals, so each texture is
                // compared field by field.
                var left = s.GetValue(this);
                var right = s.GetValue(other);

                // object.Equals treats two nulls as equal and a single null as unequal.
                if (!object.Equals(left, right))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unity prefers if you override the GetHashCode when you override equals
        /// </summary>
        public override int GetHashCode()
        {
            // 47 and 53 are chosen because the're prime numbers
            int hash = 47;
            // Unchecked lets the multiplications wrap. Each step is (hash * 53) ^ value.
            unchecked
            {
                // This walks the same property set as Equals, including the computed properties,
                // and skips indexed ones for the same reason.
                foreach (var s in this.GetType().GetProperties())
                {
                    if (s.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    var value = s.GetValue(this);

                    // Null values, such as an unset texture, are skipped rather than hashed.
                    if (value != null)
                    {
                        hash = hash * 53 ^ value.GetHashCode();
                    }
                }
            }
            return hash;
        }
    }
}
