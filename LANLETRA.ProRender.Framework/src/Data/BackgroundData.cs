/*
 * Holds the render background and environment settings and tells the renderer when each must be
 * rebuilt. Copies go through Set, which assigns every property, so image buffers are shared by
 * reference rather than duplicated. Equality and the two CreateXRequired checks compare those
 * buffers by reference too, so a new array with identical pixels counts as a change.
 * CreateBackgroundRequired and CreateEnvironmentRequired each check only the fields that force a
 * rebuild of their half, while Equals covers nearly everything.
 */
using System;
using LANLETRA.ProRender.Framework.Maths;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Data
{
	public class BackgroundData : IEquatable<BackgroundData>
	{
		
		public BackgroundType BackgroundType { get; set; }
		public float[] BackgroundImageHdr { get; set; }
		public byte[] BackgroundImageLdr { get; set; }
		public byte[] BackgroundImageRgbe { get; set; }
		public UInt32 BackgroundImageWidth { get; set; }
		public UInt32 BackgroundImageHeight { get; set; }
		/// <summary>
		/// Starts as an empty string rather than null, so new and deserialized instances without a
		/// path compare equal to each other.
		/// </summary>
		public string BackgroundImagePath { get; set; } = "";
		public bool FillBackground { get; set; }
		
		public Color TopGradientColor { get; set; } = Color.Black;
		public Color BottomGradientColor { get; set; } = Color.Black;
		public string EnvironmentImagePath { get; set; } = "";
		public bool EnvironmentImageFlipY { get; set; } = true;
		public EnvironmentType EnvironmentType { get; set; }
		public Color EnvironmentColor { get; set; } = Color.White;
		public float EnvironmentBrightness { get; set; } = 1.0f;
		public float EnvironmentRotation { get; set; } = 0.0f;
		public bool EnvironmentMirror { get; set; } = false;
		public float[] EnvironmentImageHdr { get; set; }
		public byte[] EnvironmentImageLdr { get; set; }
		public byte[] EnvironmentImageRgbe { get; set; }
		public UInt32 EnvironmentImageWidth { get; set; }
		public UInt32 EnvironmentImageHeight { get; set; }
		public float EnvironmentRadius { get; set; }
		public float EnvironmentHeight { get; set; }
		public bool EnvironmentFlatten { get; set; }
		/// <summary>
		/// The default points straight up along +Y.
		/// </summary>
		public Vector3 YDirection { get; set; } = new Vector3(0.0f, 1.0f, 0.0f);
		/// <summary>
		/// Nullable so it can stay unset; Equals and GetHashCode treat null as a distinct value.
		/// </summary>
		public Vector3? ZDirection { get; set; }
		public int SunSkySettingsHash { get; set; }
		public bool SunSkyEnabled { get; set; }

		public BackgroundData(){}	

		/// <summary>
		/// Set overwrites every property, so the property initializers run first but have no
		/// lasting effect here.
		/// </summary>
		public BackgroundData(BackgroundData other)
		{
			Set(other);
		}

		public BackgroundData Copy()
		{
			return new BackgroundData(this);
		}

		/// <summary>
		/// Assigns each of the 29 properties one by one; arrays are copied as references, so both
		/// instances then point at the same pixel buffers.
		/// </summary>
		public void Set(BackgroundData other)
		{
			BottomGradientColor = other.BottomGradientColor;
			EnvironmentColor = other.EnvironmentColor;
			EnvironmentBrightness = other.EnvironmentBrightness;
			EnvironmentImagePath = other.EnvironmentImagePath;
			EnvironmentRotation = other.EnvironmentRotation;
			EnvironmentImageFlipY = other.EnvironmentImageFlipY;
			EnvironmentMirror = other.EnvironmentMirror;
			EnvironmentImageHdr = other.EnvironmentImageHdr;
			EnvironmentImageLdr = other.EnvironmentImageLdr;
			EnvironmentImageRgbe = other.EnvironmentImageRgbe;
			EnvironmentImageWidth = other.EnvironmentImageWidth;
			EnvironmentImageHeight = other.EnvironmentImageHeight;
			EnvironmentRadius = other.EnvironmentRadius;
			EnvironmentHeight = other.EnvironmentHeight;
			EnvironmentFlatten = other.EnvironmentFlatten;
			BackgroundImagePath = other.BackgroundImagePath;
			BackgroundImageHdr = other.BackgroundImageHdr;
			BackgroundImageLdr = other.BackgroundImageLdr;
			BackgroundImageRgbe = other.BackgroundImageRgbe;
			BackgroundImageWidth = other.BackgroundImageWidth;
			BackgroundImageHeight = other.BackgroundImageHeight;
			TopGradientColor = other.TopGradientColor;
			BackgroundType = other.BackgroundType;
			FillBackground = other.FillBackground;
			YDirection = other.YDirection;
			ZDirection = other.ZDirection;
			EnvironmentType = other.EnvironmentType;
			SunSkySettingsHash = other.SunSkySettingsHash;
			SunSkyEnabled = other.SunSkyEnabled;
		}

		public override bool Equals(object obj)
		{
			// A null obj fails the type test and falls through to base.Equals, which returns
			// false.
			if (obj is BackgroundData toCompare)
			{
				return Equals(toCompare);
			}

			return base.Equals(obj);
		}

		public static bool operator ==(BackgroundData first, BackgroundData second)
		{
			// The casts to object force a reference null check; using == on BackgroundData here
			// would call this operator again and recurse.
			if ((object) first == null)
			{
				// Two nulls are equal; a null and a non-null value are not.
				return (object) second == null;
			}

			return first.Equals(second);
		}

		public static bool operator !=(BackgroundData first, BackgroundData second)
		{
			return !(first == second);
		}

		/// <summary>
		/// Returns true when there is no previous state or the background type, image path, any
		/// image buffer, the fill flag or either gradient colour differs. For example, swapping
		/// BackgroundImageHdr for a new array with the same contents returns true, because static
		/// Equals on arrays compares references.
		/// </summary>
		public bool CreateBackgroundRequired(BackgroundData other)
		{
			if (other == null)
			{
				return true;
			}

			if (BackgroundType.Equals(other.BackgroundType) && Equals(BackgroundImagePath, other.BackgroundImagePath) &&
			    Equals(BackgroundImageHdr, other.BackgroundImageHdr) && Equals(BackgroundImageLdr, other.BackgroundImageLdr) && Equals(BackgroundImageRgbe, other.BackgroundImageRgbe) &&
			    Equals(FillBackground, other.FillBackground) && BottomGradientColor.Equals(other.BottomGradientColor) &&
			    TopGradientColor.Equals(other.TopGradientColor))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true when there is no previous state or when the path, type, colour (the single
		/// colour environment is built from it), mirror flag, image buffers or sun and sky hash
		/// differ. Changes to rotation, brightness, flip, size, flatten or direction alone return
		/// false.
		/// </summary>
		public bool CreateEnvironmentRequired(BackgroundData other)
		{
			if (other == null)
			{
				return true;
			}

			// Image buffers are compared by reference here, so a reloaded image in a fresh array
			// also forces a rebuild.
			if (Equals(EnvironmentImagePath, other.EnvironmentImagePath) && EnvironmentType.Equals(other.EnvironmentType) &&
			    EnvironmentColor.Equals(other.EnvironmentColor) && Equals(EnvironmentMirror, other.EnvironmentMirror) && Equals(EnvironmentImageHdr, other.EnvironmentImageHdr) &&
			    Equals(EnvironmentImageLdr, other.EnvironmentImageLdr) && Equals(EnvironmentImageRgbe, other.EnvironmentImageRgbe) &&
				SunSkySettingsHash.Equals(other.SunSkySettingsHash))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Compares every field except BackgroundImageWidth, BackgroundImageHeight and
		/// SunSkyEnabled; the image buffers only match when they are the same array objects.
		/// </summary>
		public bool Equals(BackgroundData other)
		{
			if (other is null)
			{
				return false;
			}

			if (ReferenceEquals(this, other))
			{
				return true;
			}

			if (BackgroundType.Equals(other.BackgroundType) && Equals(EnvironmentImagePath, other.EnvironmentImagePath) &&
			    Equals(BackgroundImagePath, other.BackgroundImagePath) && Equals(BackgroundImageHdr, other.BackgroundImageHdr) && Equals(BackgroundImageLdr, other.BackgroundImageLdr) && Equals(BackgroundImageRgbe, other.BackgroundImageRgbe) &&
			    Equals(FillBackground, other.FillBackground) && BottomGradientColor.Equals(other.BottomGradientColor) &&
			    TopGradientColor.Equals(other.TopGradientColor) && EnvironmentImageFlipY.Equals(other.EnvironmentImageFlipY) &&
			    EnvironmentMirror.Equals(other.EnvironmentMirror) && EnvironmentRotation.Equals(other.EnvironmentRotation) &&
			    EnvironmentColor.Equals(other.EnvironmentColor) && EnvironmentBrightness.Equals(other.EnvironmentBrightness) &&
			    Equals(EnvironmentImageHdr, other.EnvironmentImageHdr) && Equals(EnvironmentImageLdr, other.EnvironmentImageLdr) && Equals(EnvironmentImageRgbe, other.EnvironmentImageRgbe) &&
			    EnvironmentImageWidth.Equals(other.EnvironmentImageWidth) && EnvironmentImageHeight.Equals(other.EnvironmentImageHeight) &&
			    EnvironmentRadius.Equals(other.EnvironmentRadius) && EnvironmentHeight.Equals(other.EnvironmentHeight) &&
			    EnvironmentFlatten.Equals(other.EnvironmentFlatten) && YDirection.Equals(other.YDirection) &&
			    ZDirection.Equals(other.ZDirection) && EnvironmentType.Equals(other.EnvironmentType) &&
				SunSkySettingsHash.Equals(other.SunSkySettingsHash))
			{
				return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			// Unchecked lets the repeated multiply wrap on overflow instead of throwing.
			unchecked
			{
				// Each step multiplies the running value by 53 and XORs in the next field.
				// Starting from 47, the first step gives 47 * 53 = 2491, XORed with the
				// BackgroundType hash.
				var hashCode = 47;
				hashCode = (hashCode * 53) ^ BackgroundType.GetHashCode();
				// Null references are skipped rather than mixed in, so a null field and a missing
				// field hash the same way.
				if (EnvironmentImagePath != null)
				{
					hashCode = (hashCode * 53) ^ EnvironmentImagePath.GetHashCode();
				}

				if (BackgroundImagePath != null)
				{
					hashCode = (hashCode * 53) ^ BackgroundImagePath.GetHashCode();
				}

				if (BackgroundImageHdr != null)
				{
					// Arrays use the default object hash, so this value follows array identity,
					// not pixel contents.
					hashCode = (hashCode * 53) ^ BackgroundImageHdr.GetHashCode();
				}

				if (BackgroundImageLdr != null)
				{
					hashCode = (hashCode * 53) ^ BackgroundImageLdr.GetHashCode();
				}
				
				if (BackgroundImageRgbe != null)                            
				{
				hashCode = (hashCode * 53) ^ BackgroundImageRgbe.GetHashCode();
				}
				
				hashCode = (hashCode * 53) ^ BackgroundImageWidth.GetHashCode();
				hashCode = (hashCode * 53) ^ BackgroundImageHeight.GetHashCode();
				hashCode = (hashCode * 53) ^ FillBackground.GetHashCode();
				hashCode = (hashCode * 53) ^ BottomGradientColor.GetHashCode();
				hashCode = (hashCode * 53) ^ TopGradientColor.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentRotation.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentMirror.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentImageFlipY.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentColor.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentBrightness.GetHashCode();
				if (EnvironmentImageHdr != null)
				{
					hashCode = (hashCode * 53) ^ EnvironmentImageHdr.GetHashCode();
				}

				if (EnvironmentImageLdr != null)
				{
					hashCode = (hashCode * 53) ^ EnvironmentImageLdr.GetHashCode();
				}

				if (EnvironmentImageRgbe != null)
				{
					hashCode = (hashCode * 53) ^ EnvironmentImageRgbe.GetHashCode();
				}

				hashCode = (hashCode * 53) ^ EnvironmentImageWidth.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentImageHeight.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentRadius.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentHeight.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentFlatten.GetHashCode();
				hashCode = (hashCode * 53) ^ YDirection.GetHashCode();
				// A null ZDirection contributes 0, because a nullable with no value hashes to 0.
				hashCode = (hashCode * 53) ^ ZDirection.GetHashCode();
				hashCode = (hashCode * 53) ^ EnvironmentType.GetHashCode();
				// This field is already an int hash, so it is mixed in directly.
				hashCode = (hashCode * 53) ^ SunSkySettingsHash;
				return hashCode;
			}
		}

		public static BackgroundData Deserialize(string json)
		{
			// Json.NET builds the object through the public parameterless constructor, so
			// properties missing from the JSON keep their initializer defaults.
			return JsonConvert.DeserializeObject<BackgroundData>(json);
		}
	}


}
