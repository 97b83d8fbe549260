using System.IO;
using System.Resources;
using System.Runtime.CompilerServices;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Render;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.CADKit.UI.RenderWindow;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Localization;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.CADKit.Api
{
    /// <summary>
    /// The kit's start, as the CAD plug-in calls it: Start creates the services in the order the
    /// views need them, OpenRenderWindow shows the render window and starts rendering, End stops
    /// the renderer. The host hands its model over between Start and OpenRenderWindow, and reacts
    /// to the events it owns (StoreSceneData, DeleteSceneData, SceneReloadRequired,
    /// RenderWindowClosed).
    /// </summary>
    public static class CadKit
    {
        /// <summary>
        /// The API version RprContext creates its context with.
        /// </summary>
        private const int RprApiVersion = 1061889;

        private static KitEvents _kitEvents;

        public static IConfig Config { get; private set; }

        public static IEventAggregator Events { get; private set; }

        public static ICommandService Commands { get; private set; }

        public static IDataService Data { get; private set; }

        public static RprRenderer Renderer { get; private set; }

        public static FrameBuffer FrameBuffer { get; private set; }

        /// <summary>
        /// The scene settings stored in the CAD document, or a new SceneData; the directories
        /// resolve the scene's relative asset paths.
        /// </summary>
        public static void Start(string configPath, SceneData sceneData, string modelDirectory, string platformDirectory)
        {
            Config = JsonConfig.CreateFromFile(configPath);
            Log.Start(Config, RprApiVersion);
            GlobalData.Initialize(Config);
            // The device chosen in the Render panel (stored in the registry) takes effect here, at the next start.
            Config.Renderer.DeviceFlags = RprDevices.GetCreationFlags((RenderDeviceType)GlobalData.LoadFromRegistry().RenderingType);
            Localize.Initialize(new ResourceManager("LANLETRA.ProRender.Framework.Localization.Strings", typeof(SceneData).Assembly));

            SceneData.SetModelDirectory(modelDirectory);
            SceneData.SetPlatformDirectory(platformDirectory);

            Events = new EventAggregator();
            var scripting = new ScriptEngine();
            Commands = new CommandService(scripting, Events);
            Data = new DataService(Commands, scripting, Events);

            // The scene data is set once the renderer listens: the renderer takes its completion
            // settings from the SceneDataChanged this publishes, and its systems the section messages.
            Renderer = new RprRenderer(Events);
            Renderer.Initialize(sceneData, Config);
            // Subscribed again, after the engine's systems: the background the data service sends
            // in answer to the host's (environment override, lighting) then reaches them last.
            Events.Unsubscribe(Data);
            Events.Subscribe(Data);
            Data.SetSceneData(sceneData);

            FrameBuffer = new FrameBuffer(Renderer);

            _kitEvents = new KitEvents();
            Events.Subscribe(_kitEvents);
        }

        /// <summary>
        /// Shows the render window and starts rendering; the window publishes RenderWindowClosed
        /// when it closes.
        /// </summary>
        public static void OpenRenderWindow()
        {
            ShowRenderWindow();

            Renderer.Start();
        }

        /// <summary>
        /// Kept apart from the methods that run before the window, and never inlined into them:
        /// where WPF is absent (Mono) only the call of this method fails, with the kit started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowRenderWindow()
        {
            var window = new RenderWindowView();
            window.Initialize(Renderer.Systems.FrameBuffers);
            window.Show();
        }

        public static void End()
        {
            Events.Unsubscribe(_kitEvents);
            Renderer.Terminate(Config.Renderer.TerminateTimeout);
            Log.End();
        }

        /// <summary>
        /// The engine's events that the kit itself answers.
        /// </summary>
        private class KitEvents :
            IEventHandler<RenderAutoSave>,
            IEventHandler<RenderError>,
            IEventHandler<RenderComplete>
        {
            public void Handle(RenderAutoSave message)
            {
                var path = message.SaveData.FullAutoSavePath;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    FrameBuffer.Update();
                    FrameBuffer.WriteToFile(path, message.SaveData.ImageFormatInfo);
                }
                catch (System.Exception ex)
                {
                    Log.Error($"Auto-save to '{path}' failed", ex);
                }
            }

            public void Handle(RenderError message)
            {
                Log.Error(message.Message);
            }

            /// <summary>
            /// The user's choice (Completion panel) is read from the registry at each completion.
            /// </summary>
            public void Handle(RenderComplete message)
            {
                if (GlobalData.LoadFromRegistry().NotifyOnRenderCompletion)
                {
                    Log.Info($"Render complete: {Renderer.Iteration} iterations");
                }
            }
        }
    }
}
