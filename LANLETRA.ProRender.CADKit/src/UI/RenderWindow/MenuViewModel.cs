using System;
using System.Windows;
using System.Windows.Input;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.Render;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Localization;
using LANLETRA.ProRender.Framework.Logging;
using Microsoft.Win32;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow
{
	/// <summary>
	/// View model behind the render window menu. It keeps the bound flags and undo/redo labels in
	/// step with the renderer, camera and command events it handles.
	/// </summary>
	class MenuViewModel : Model, IDisposable, IEventHandler<RendererInitialized>, IEventHandler<RenderIterationComplete>, IEventHandler<RprActiveCameraChanged>, IEventHandler<CommandsChanged>
	{
		private bool _isModelLoaded;
		public bool IsModelLoaded
		{
			get { return _isModelLoaded; }
			set { SetProperty(ref _isModelLoaded, value, "IsModelLoaded"); }
		}

		private bool _hasRenderedImage;
		public bool HasRenderedImage
		{
			get { return _hasRenderedImage; }
			set { SetProperty(ref _hasRenderedImage, value, "HasRenderedImage"); }
		}

		private bool _orbitCameraActive;
		public bool OrbitCameraActive
		{
			get { return _orbitCameraActive; }
			set { SetProperty(ref _orbitCameraActive, value, "OrbitCameraActive"); }
		}

		private bool _hasDataCamera;
		public bool HasDataCamera
		{
			get { return _hasDataCamera; }
			set { SetProperty(ref _hasDataCamera, value, "HasDataCamera"); }
		}

		private string _undoLabel;
		public string UndoLabel
		{
			get { return _undoLabel; }
			set { SetProperty(ref _undoLabel, value, "UndoLabel"); }
		}

		private string _redoLabel;
		public string RedoLabel
		{
			get { return _redoLabel; }
			set { SetProperty(ref _redoLabel, value, "RedoLabel"); }
		}

		// Commands
		/// Parent window for this view.
		private RenderWindowView _parentWindow;

		// File Commands
		public ICommand SaveRenderedImageCommand { get { return new DelegateCommand(SaveRenderedImage); } }
		public ICommand ImportSceneSettingsCommand { get { return new DelegateCommand(ImportSceneSettings); } }
		public ICommand ExportSceneSettingsCommand { get { return new DelegateCommand(ExportSceneSettings); } }
		public ICommand ExportProRenderSceneCommand { get { return new DelegateCommand(ExportProRenderScene); } }
		public ICommand ExportSceneAsGltfCommand { get { return new DelegateCommand(ExportSceneAsGltf); } }
		public ICommand ExitCommand { get { return new DelegateCommand(Exit); } }

		// Camera Commands
		public ICommand ActivateOrbitCameraCommand { get { return new DelegateCommand(ActivateOrbitCamera); } }
		public ICommand ActivateDataCameraCommand { get { return new DelegateCommand(ActivateDataCamera); } }
		public ICommand ResetOrbitCameraCommand { get { return new DelegateCommand(ResetOrbitCamera); } }

		// Window Commands
		public ICommand ResetWindowSizeCommand { get { return new DelegateCommand(ResetWindowSize); } }

		public ICommand AboutCommand { get { return new DelegateCommand(About); } }

		/// Renderer to use.
		private RprRenderer Renderer { get; set; }
		/// Frame buffer for rendering.
		private FrameBuffer FrameBuffer { get; set; }
		/// Configuration data for the application.
		private IConfig Config { get; set; }
		/// Data manager for the application.
		private IDataService Data { get; set; }
		/// Event aggregator for decoupled event communications.
		private IEventAggregator Events { get; set; }
		/// Service providing Undo/Redo commands.
		private ICommandService Commands { get; set; }

		private ModelData ModelData { get { return Data.IntermediateData.ActiveModelData; } }

		/// <summary>
		/// CTOR
		/// </summary>
		/// <param name="renderer">  </param>
		/// <param name="frameBuffer">  </param>
		public MenuViewModel(RprRenderer renderer, FrameBuffer frameBuffer, IConfig config, IDataService data, ICommandService commands, IEventAggregator events)
		{
			Renderer = renderer;
			FrameBuffer = frameBuffer;
			Config = config;
			Data = data;
			Commands = commands;
			Events = events;

			// This pairs with Unsubscribe in Dispose, so the owner must dispose this model to stop
			// event handling.
			Events.Subscribe(this);

			// This sets the labels and camera flags before any event arrives. UpdateCameras reads
			// Renderer.Systems.Cameras, so the renderer's camera system must already exist here.
			UpdateUndoRedo();
			UpdateCameras();
		}

		/// <summary>
		/// Clean up, unsubscribe from events
		/// </summary>
		public void Dispose()
		{
			Events.Unsubscribe(this);
		}

		// ==================================================================
		// COMMANDS
		// ==================================================================

		/// <summary>
		/// Sets the parent window for our menu.
		/// </summary>
		/// <param name="window">  </param>
		public void SetParentWindow(RenderWindowView window)
		{
			_parentWindow = window;
		}

		#region EVENT HANDLING

		public void Handle(RendererInitialized message)
		{
			// Camera state is read again once the renderer is ready, since it may differ from what
			// the constructor saw.
			UpdateCameras();
		}


		/// <summary>
		/// Only non-interactive iterations mark an image as saveable, and an interactive one clears
		/// the flag. Nothing here sets IsModelLoaded back to false.
		/// </summary>
		public void Handle(RenderIterationComplete message)
		{
			// Set our bindings state.
			IsModelLoaded = true;
			HasRenderedImage = !message.Interactive;
		}

		public void Handle(RprActiveCameraChanged message)
		{
			UpdateCameras();
		}

		public void Handle(CommandsChanged message)
		{
			UpdateUndoRedo();
		}

		#endregion // EVENT HANDLING


		// ==================================================================
		// COMMANDS
		// ==================================================================

		#region FILE COMMANDS

		/// <summary>
		/// Saves the rendered image to disk
		/// </summary>
		private void SaveRenderedImage()
		{
			// Update our FrameBuffer to Render our Image
			FrameBuffer.Update();

			// Fire up a SaveFileDialog
			ImageFileUtility imageFileUtility = new ImageFileUtility();
			SaveFileDialog frameBufferSaveDialog = imageFileUtility.GetFileSaveDialog(Data.SceneData.RenderCompletion.AutoSave.AutoSavePath);

			// Set The Initial Directory
			string initialDirectory = GetCurrentDirectory(ModelData.Directory);
			if (initialDirectory != null)
			{
				frameBufferSaveDialog.InitialDirectory = initialDirectory;
			}

			// Show the Save File Dialog to Get our File
			if (frameBufferSaveDialog.ShowDialog() == true)
			{
				// Get "Selected" image settings & Save to Location
				ImageFormatsInfo imageFormats = new ImageFormatsInfo();
				// The dialog's FilterIndex counts from 1, while GetFormatForIndex takes a
				// zero-based index, so the second filter entry maps to format 1.
				ImageFormatInfo imageFormat = imageFormats.GetFormatForIndex(frameBufferSaveDialog.FilterIndex - 1);
				FrameBuffer.WriteToFile(frameBufferSaveDialog.FileName, imageFormat);
			}
		}

		/// <summary>
		/// Imports the scene settings from a settings file
		/// </summary>
		private void ImportSceneSettings()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Settings (*.settings)|*.settings";
			dialog.DefaultExt = ".settings";
			dialog.FilterIndex = 1;

			// Set The Initial Directory
			string initialDirectory = GetCurrentDirectory(ModelData.Directory);
			if (initialDirectory != null)
			{
				dialog.InitialDirectory = initialDirectory;
			}

			// Show the Open File Dialog
			if (dialog.ShowDialog() == true)
			{
				try
				{
					// The import works on a copy, so a file that fails to import leaves
					// Data.SceneData unchanged. SetSceneData runs only after ImportShareable
					// succeeds.
					var sceneData = Data.SceneData.Copy();

					// Import SceneData From Settings File
					sceneData.ImportShareable(dialog.FileName);

					// Notify our ApplicationData
					Data.SetSceneData(sceneData);
					// The host keeps the imported settings, as it keeps every other change.
					Events.Publish(new StoreSceneData());
				}
				catch (Exception e)
				{
					// Failures are logged and shown to the user, not rethrown, so the menu stays
					// usable.
					Log.Error(string.Format("MenuViewModel::ImportSceneSettings(): Failed to Import Scene Settings from '{0}' due to '{1}'.", dialog.FileName, e.Message), e, true);
					MessageBox.Show(string.Format("Failed to Import Scene Settings from '{0}' due to '{1}'.", dialog.FileName, e.Message));
				}
			}
		}

		/// <summary>
		/// Exports the scene settings to a settings file
		/// </summary>
		private void ExportSceneSettings()
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "Settings (*.settings)|*.settings";
			dialog.DefaultExt = ".settings";
			dialog.FilterIndex = 1;
			dialog.OverwritePrompt = true;

			// Set The Initial Directory
			string initialDirectory = GetCurrentDirectory(ModelData.Directory);
			if (initialDirectory != null)
			{
				dialog.InitialDirectory = initialDirectory;
			}

			// Show the Save File Dialog to Get our File
			if (dialog.ShowDialog() == true)
			{
				try
				{
					// This exports the current scene data in place, with no copy, and leaves it
					// unchanged.
					Data.SceneData.ExportShareable(dialog.FileName);
				}
				catch (Exception e)
				{
					Log.Error(string.Format("MenuViewModel::ExportSceneSettings(): Failed to Export Scene Settings to '{0}' due to '{1}'.", dialog.FileName, e.Message), e, true);
					MessageBox.Show(string.Format("Failed to Export Scene Settings to '{0}' due to '{1}'.", dialog.FileName, e.Message));
				}
			}
		}

		/// <summary>
		/// Exports the scene as a ProRender scene file
		/// </summary>
		private void ExportProRenderScene()
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "ProRender Scene (*.frs)|*.frs";
			dialog.DefaultExt = ".frs";
			dialog.FilterIndex = 1;
			dialog.OverwritePrompt = true;

			// Set The Initial Directory
			string initialDirectory = GetCurrentDirectory(ModelData.Directory);
			if (initialDirectory != null)
			{
				dialog.InitialDirectory = initialDirectory;
			}

			// Show the Save File Dialog to Get our File
			if (dialog.ShowDialog() == true)
			{
				try
				{
					// Get our Renderer to export the scene
					Renderer.Context.ExportScene(dialog.FileName);
				}
				catch (Exception e)
				{
					Log.Error(string.Format("MenuViewModel::ExportProRenderScene(): Failed to Export ProRender Scene to '{0}' due to '{1}'.", dialog.FileName, e.Message), e, true);
					MessageBox.Show(string.Format("Failed to Export Pro Render Scene to '{0}' due to '{1}'.", dialog.FileName, e.Message));
				}
			}
		}

		/// <summary>
		/// Export the current scene as a gltf for developer reference
		/// </summary>
		private void ExportSceneAsGltf()
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = "glTF (*.gltf)|*.gltf";
			dialog.DefaultExt = ".gltf";
			dialog.FilterIndex = 1;
			dialog.OverwritePrompt = true;

			// Set The Initial Directory
			string initialDirectory = GetCurrentDirectory(ModelData.Directory);
			if (initialDirectory != null)
			{
				dialog.InitialDirectory = initialDirectory;
			}

			// Show the Save File Dialog to Get our File
			if (dialog.ShowDialog() == true)
			{
				try
				{
					// The glTF export goes into a folder named after the chosen file. Picking
					// "out\scene.gltf" gives dirPath "out\scene" and fullFilePath
					// "out\scene\scene.gltf".
					var directory = System.IO.Path.GetDirectoryName(dialog.FileName);
					var baseName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
					var dirPath = System.IO.Path.Combine(directory, baseName);
					var fileName = System.IO.Path.GetFileName(dialog.FileName);
					var fullFilePath = System.IO.Path.Combine(dirPath, fileName);

					// for glTF have a folder for the assets separate from the ".gltf", ".bin", and ".png" files
					if (!string.IsNullOrEmpty(dirPath))
					{
						System.IO.Directory.CreateDirectory(dirPath);
					}

					// Get our Renderer to export the scene
					Renderer.ExportSceneAsGltf(fullFilePath);
				}
				catch (Exception e)
				{
					Log.Error(string.Format("MenuViewModel::ExportSceneAsGltf(): Failed to Export glTF Scene to '{0}' due to '{1}'.", dialog.FileName, e.Message), e, true);
					MessageBox.Show(string.Format("Failed to Export glTF Scene to '{0}' due to '{1}'.", dialog.FileName, e.Message));
				}
			}
		}

		/// <summary>
		/// Exit out of the Application
		/// </summary>
		private void Exit()
		{
			// SetParentWindow must have been called before this command runs.
			_parentWindow.Close();
		}

		#endregion // FILE COMMANDS

		#region CAMERA COMMANDS

		private void ActivateOrbitCamera()
		{
			Renderer.Systems.Cameras.ActivateOrbitCamera();
		}

		private void ActivateDataCamera()
		{
			Renderer.Systems.Cameras.ActivateDataCamera();
		}

		private void ResetOrbitCamera()
		{
			var modelData = Data.IntermediateData.ActiveModelData;

			// With no model or no bounds, a default BoundingBox is used so the reset still runs
			// instead of failing on null.
			var bounds = modelData == null || modelData.Bounds == null ? new Framework.Maths.BoundingBox() : modelData.Bounds;

			Renderer.Systems.Cameras.OrbitCamera.LookAt(bounds, 0.0f, true, true);
		}

		private void UpdateCameras()
		{
			var cameras = Renderer.Systems.Cameras;

			// This is true only when the active camera is of the Orbit type. Any other camera type
			// clears it.
			OrbitCameraActive = cameras.ActiveCamera.Type == CameraType.OrbitCamera;
			// This lets the menu offer the data camera only when it has data.
			HasDataCamera = cameras.DataCamera.HasData;
		}

		#endregion // CAMERA COMMANDS

		#region UNDO COMMANDS

		private void UpdateUndoRedo()
		{
			UndoLabel = Localize.Format("UndoMenuItem", Localize.Get(Commands.UndoName, false));
			RedoLabel = Localize.Format("RedoMenuItem", Localize.Get(Commands.RedoName, false));
		}

		#endregion

		#region WINDOW COMMANDS

		/// <summary>
		/// Resizes the window to fit just the render viewport
		/// </summary>
		private void ResetWindowSize()
		{
			// This also relies on SetParentWindow having been called first.
			_parentWindow.ResizeToViewport(false, true);
		}

		#endregion // WINDOW COMMANDS

		#region ABOUT COMMANDS

		private void About()
		{
			// The dialog gets the render window, which must already be set, and the application
			// config.
			UI.AboutDialog.AboutDialogView dialog     = new UI.AboutDialog.AboutDialogView(_parentWindow, Config);
			dialog.ShowDialog();
		}

		#endregion

		// ==================================================================
		// PRIVATE METHODS
		// ==================================================================

		/// <summary>
		/// Helper to track the Current directory
		/// </summary>
		public string GetCurrentDirectory(string defaultDirectory)
		{
			// The first non-null default sticks, and later calls return it whatever they pass. A
			// null default leaves the field null, so the next call tries again.
			if (_currentDirectory == null)
			{
				_currentDirectory = defaultDirectory;
			}

			return _currentDirectory;
		}

		private string _currentDirectory;
	}
}
