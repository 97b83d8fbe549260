using System.IO;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    /// <summary>
    /// Represents the debug settings
    /// </summary>
    public class DebugModel : SceneDataModel
    {
        /// <summary>
        /// These flags are kept only in this object, not in scene data or the registry.
        /// </summary>
        private bool _detailedLoggingEnabled;
        private bool _rprTraceEnabled;

        /// <summary>
        /// Gets or sets whether detailed logging is enabled.
        /// </summary>
        public bool DetailedLoggingEnabled
        {
            get
            {
                return _detailedLoggingEnabled;
            }

            set
            {
                try
                {
                    // Resume sits in finally, so the command service is resumed even if
                    // SetProperty or the logging switch throws.
                    Commands.Pause();

                    if (SetProperty(ref _detailedLoggingEnabled, value))
                    {
                        // The logger is switched only when the value really changes.
                        Log.EnableDetailedLogging(value);
                    }
                }
                finally
                {
                    Commands.Resume();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether tracing is enabled.
        /// </summary>
        public bool RprTraceEnabled
        {
            get
            {
                return _rprTraceEnabled;
            }

            set
            {
                try
                {
                    Commands.Pause();
                    // The flag is kept only here; the engine traces while it is on.
                    if (SetProperty(ref _rprTraceEnabled, value))
                    {
                        ApplyTrace();
                    }
                }
                finally
                {
                    Commands.Resume();
                }
            }
        }

        /// <summary>
        /// Gets or sets the folder where trace files are written.
        /// </summary>
        public string RprTracePath
        {
            get
            {
                // Returns the value read at construction or at the last set, which can lag the
                // registry.
                return GlobalData.TraceOutputPath;
            }

            set
            {
                // Reloads first, so both the comparison and the write-back start from the stored
                // values, not those read at construction.
                GlobalData = GlobalData.LoadFromRegistry();

                if (GlobalData.TraceOutputPath != value)
                {
                    GlobalData.TraceOutputPath = value;
                    // Writes the whole settings object, not just the path.
                    GlobalData.WriteToRegistry(GlobalData);
                    ApplyTrace();
                    NotifyPropertyChanged("RprTracePath");
                    Changed();
                }
            }
        }

        private GlobalData GlobalData { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DebugModel"/> class.
        /// </summary>
        /// <param name="commands">The commands.</param>
        public DebugModel(
            ICommandService commands,
            IScriptEngine scripting,
            IEventAggregator events)
            : base("Debug", commands, scripting, events, false)
        {
            GlobalData = GlobalData.LoadFromRegistry();
        }

        /// <summary>
        /// Traces to the folder while tracing is on, and stops tracing (a null path) while it is off.
        /// </summary>
        private void ApplyTrace()
        {
            RprContext.SetTracePath(_rprTraceEnabled ? RprTracePath : null);
        }

        /// <summary>
        /// Removes the cache folder and all its contents; a missing folder does nothing.
        /// Directory.Delete throws if a file in it is in use.
        /// </summary>
        public void ClearShaderCache()
        {
            if (Directory.Exists(GlobalData.CachePath))
            {
                Directory.Delete(GlobalData.CachePath, true);
            }
        }

        public void DeleteSceneData()
        {
            try
            {
                Commands.Pause();
                // Deletion only happens through subscribers of this event; Resume still runs if
                // one of them throws.
                Events.Publish(new Framework.Data.DeleteSceneData());
            }
            finally
            {
                Commands.Resume();
            }
        }
    }
}
