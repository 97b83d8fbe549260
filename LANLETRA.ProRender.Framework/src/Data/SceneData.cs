using System;
using System.IO;
using LANLETRA.ProRender.Framework.Utilities;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This is the  rendering front-end agnostic representation of the currently loaded model.
	/// Changing the SceneData object itself will not trigger any changes to the system,
	/// the scene data must always be passed back to the appropriate provider to trigger any changes.
	/// </summary>
	public class SceneData : IEquatable<SceneData>
	{
		/// <summary>
		/// Written into Version by the constructor and by ApplyCurrentVersion.
		/// </summary>
		private const int CurrentVersion = 1;

		/// <summary>
		/// Process-wide and shared by every SceneData; empty until SetModelDirectory is called, so
		/// Path.Combine returns relative paths until then.
		/// </summary>
		public static string ModelDirectory { get; private set; } = "";
		public static string PlatformDirectory { get; private set; } = "";

		/// <summary>
		/// The version of the SceneData format.
		/// Scene data is saved with the version number so any future changes can be worked around.
		/// </summary>
		public int Version { get; set; }
		public FiltersData Filters { get; set; }

		public PostEffectsData PostProcess { get; set; }
		public CompletionData RenderCompletion { get; set; }
		public RenderData Render { get; set; }
		public ResolutionData Resolution { get; set; }
		public QualityData Quality { get; set; }
		public FloorSceneData Floor { get; set; }
		public DecalsData Decals { get; set; }
		public EnvironmentData Environment { get; set; }
		public FrameBuffersData FrameBuffers { get; set; }
		public AnimationData Animation { get; set; }
		public LightingData Lighting { get; set; }

		public SceneData()
		{
			// Deserialization runs this constructor first, so a Version missing from the JSON
			// stays at the current version.
			Version = CurrentVersion;
			PostProcess = new PostEffectsData();
			Filters = new FiltersData();
			RenderCompletion = new CompletionData();
			Render = new RenderData();
			Resolution = new ResolutionData();
			Quality = new QualityData();
			Floor = new FloorSceneData();
			Decals = new DecalsData();
			Environment = new EnvironmentData();
			FrameBuffers = new FrameBuffersData();
			Animation = new AnimationData();
			Lighting = new LightingData();
		}

		/// <summary>
		/// Each section is rebuilt through its own copy constructor, so a copy and its source never
		/// share these section objects.
		/// </summary>
		public SceneData(SceneData other)
		{
			Version = other.Version;
			PostProcess = new PostEffectsData(other.PostProcess);
			Filters = new FiltersData(other.Filters);
			RenderCompletion = new CompletionData(other.RenderCompletion);
			Render = new RenderData(other.Render);
			Resolution = new ResolutionData(other.Resolution);
			Quality = new QualityData(other.Quality);
			Floor = new FloorSceneData(other.Floor);
			Decals = new DecalsData(other.Decals);
			Environment = new EnvironmentData(other.Environment);
			FrameBuffers = new FrameBuffersData(other.FrameBuffers);
			Animation = new AnimationData(other.Animation);
			Lighting = new LightingData(other.Lighting);
		}

		/// <summary>
		/// Creates a copy of the scene data.
		/// </summary>
		public SceneData Copy()
		{
			return new SceneData(this);
		}

		public void ApplyCurrentVersion()
		{
			Version = CurrentVersion;
		}

		/// <summary>
		/// Updates all of the body tracker data in the SceneData to be up to date with the ModelData.
		/// </summary>
		/// <param name="trackerSource">The ModelData that contains the body tracker info.</param>
		public void UpdateBodyTrackers( IBodyTrackerSource trackerSource )
		{
			Decals.UpdateBodyTrackers( trackerSource );
		}

		public void UpdateAssetLocations()
		{
			Environment.UpdateAssetLocations();
			RenderCompletion.UpdateAssetLocations();
			Animation.UpdateAssetLocations();
		}

		/// <summary>
		/// Only the post-process and filter sections go into the shared file, along with the
		/// version.
		/// </summary>
		public void ExportShareable( string path )
		{
			string shareableDataJson = JsonConvert.SerializeObject( new ShareableSceneData( this ), Formatting.Indented );
			File.WriteAllText( path, shareableDataJson );
		}

		/// <summary>
		/// Replaces only PostProcess and Filters. The other sections and Version stay as they are.
		/// A file that deserializes to null makes the property access below throw.
		/// </summary>
		public void ImportShareable( string path )
		{
			string shareableDataJson = File.ReadAllText( path );
			var shareableData = JsonConvert.DeserializeObject<ShareableSceneData>( shareableDataJson );

			PostProcess = new PostEffectsData( shareableData.PostProcess );
			Filters = new FiltersData( shareableData.Filters );
		}

		public static void SetModelDirectory( string directory )
		{
			ModelDirectory = directory;
		}

		public static void SetPlatformDirectory( string directory )
		{
			PlatformDirectory = directory;
		}

		/// <summary>
		/// Null or empty paths come back unchanged. Any location other than the two named
		/// directories falls to the default branch.
		/// </summary>
		public static string GetFullAssetPath( string path, AssetLocation location )
		{
			if( string.IsNullOrEmpty( path ) )
			{
				return path;
			}

			switch( location )
			{
				case AssetLocation.ModelDirectory:
					return Path.Combine( ModelDirectory, path );
				case AssetLocation.PlatformDirectory:
					return Path.Combine( PlatformDirectory, path );
				default: //Unknown
					// A rooted path stays as it is. A relative one goes under the model directory,
					// for example "tex\a.png" becomes ModelDirectory\tex\a.png.
					if( Path.IsPathRooted( path ) )
					{
						return path; //Absolute
					}
					else
					{
						return Path.Combine( ModelDirectory, path ); //Model relative
					}
			}
		}

		/// <summary>
		/// Order matters here. The model directory is tried before the platform directory, so a
		/// path under both is stored as model relative.
		/// </summary>
		public static AssetData GetAssetData( string path )
		{
			string modelRelative = IoUtilities.GetRelativePath( path, ModelDirectory );
			if( modelRelative != null )
			{
				return new AssetData( AssetLocation.ModelDirectory, modelRelative );
			}

			string platformRelative = IoUtilities.GetRelativePath( path, PlatformDirectory );
			if( platformRelative != null )
			{
				return new AssetData( AssetLocation.PlatformDirectory, platformRelative );
			}

			if( Path.IsPathRooted( path ) )
			{
				return new AssetData( AssetLocation.Absolute, path );
			}

			// Path is relative but not to anything we recognise. Assume it's model relative.
			return new AssetData( AssetLocation.ModelDirectory, path );
		}

		/// <summary>
		/// If path is relative, it will be made relative to the platform Data directory.
		/// The path passed should be a relative path such as the textures used in a Stage, and will be converted into
		/// an absolute path.
		/// </summary>
		public static void FixPlatformRelativePath( ref string path )
		{
			if( Path.IsPathRooted( path ) )
			{
				return;
			}
			// Plain concatenation rather than Path.Combine. With "tex.png" the result is
			// PlatformDirectory\Data\tex.png.
			path = PlatformDirectory + "\\Data\\" + path;
		}

		/// <summary>
		/// Serializes the SceneData into a JSON string.
		/// </summary>
		public string Serialize( bool formatted = false )
		{
			return JsonConvert.SerializeObject( this, formatted ? Formatting.Indented : Formatting.None );
		}

		/// <summary>
		/// Deserializes a JSON string and returns the resulting SceneData.
		/// </summary>
		public static SceneData Deserialize( string json )
		{
			return JsonConvert.DeserializeObject<SceneData>( json );
		}

		/// <summary>
		/// Saves the SceneData to a file.
		/// </summary>
		public void ExportToFile( string path, bool formatted = false )
		{
			File.WriteAllText( path, Serialize( formatted ) );
		}

		/// <summary>
		/// Loads the SceneData from a file.
		/// </summary>
		public static SceneData ImportFromFile( string path )
		{
			return Deserialize( File.ReadAllText( path ) );
		}

		/// <summary>
		/// Version is not compared, so two scenes that differ only in version are equal. Each
		/// section is dereferenced, so a null section throws.
		/// </summary>
		public bool Equals( SceneData other )
		{
			return other != null &&
					PostProcess.Equals( other.PostProcess ) &&
					Filters.Equals( other.Filters ) &&
					RenderCompletion.Equals( other.RenderCompletion ) &&
					Render.Equals( other.Render ) &&
					Resolution.Equals( other.Resolution ) &&
					Quality.Equals( other.Quality ) &&
					Floor.Equals( other.Floor ) &&
					Decals.Equals( other.Decals ) &&
					Environment.Equals( other.Environment ) &&
					FrameBuffers.Equals( other.FrameBuffers ) &&
					Animation.Equals( other.Animation ) &&
					Lighting.Equals( other.Lighting );
		}
	}

	public class ShareableSceneData
	{
		/// <summary>
		/// Has no setter, so deserialization cannot set it through the property and it keeps its
		/// default.
		/// </summary>
		public int Version { get; }
		public PostEffectsData PostProcess { get; set; }
		public FiltersData Filters { get; set; }

		//For JSON deserialization
		public ShareableSceneData()
		{
		}

		public ShareableSceneData( SceneData data )
		{
			Version = data.Version;
			PostProcess = new PostEffectsData( data.PostProcess );
			Filters = new FiltersData( data.Filters );
		}
	}
}
