/*
 * Base view model for render-window panels: it holds the data, command and event services and
 * enables the panel only while an active model is loaded. The flag is set from the intermediate
 * data at construction and then kept current by handling ModelDataChanged, which works only while
 * subscribed, between construction and Dispose.
 */
using System;
using System.Windows;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using Model = LANLETRA.ProRender.CADKit.Data.Model.Model;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    internal class ControlViewModel : Model, IDisposable,
        IEventHandler<ModelDataChanged>
    {
        private bool _isEnabled;
        private string _currentDirectory;

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }

            set
            {
                SetProperty(ref _isEnabled, value);
            }
        }

        protected IDataService Data { get; set; }

        protected ICommandService Commands { get; set; }

        protected IEventAggregator Events { get; set; }

        protected SceneData SceneData
        {
            get
            {
                return Data.SceneData;
            }
        }

        public ControlViewModel(IDataService data, ICommandService commands, IEventAggregator events)
        {
            Data = data;
            Commands = commands;
            IsEnabled = Data.IntermediateData.ActiveModelData != null;
            Events = events;
            // Because the subscription is made here, subclasses that override Dispose must call
            // the base to unsubscribe.
            Events.Subscribe(this);
        }

        public virtual void Dispose()
        {
            Events.Unsubscribe(this);
        }

        /// <summary>
        /// The first caller's default fixes the remembered directory; later defaults are ignored
        /// until SetCurrentDirectory changes it.
        /// </summary>
        public string GetCurrentDirectory(string defaultDirectory)
        {
            if (_currentDirectory == null)
            {
                _currentDirectory = defaultDirectory;
            }

            return _currentDirectory;
        }

        public void SetCurrentDirectory(string directory)
        {
            _currentDirectory = directory;
        }

        public virtual void Handle(ModelDataChanged message)
        {
            // A null payload means no model is active, which disables the panel.
            IsEnabled = message.Data != null;
        }

        /// <summary>
        /// Asks the user and publishes SceneReloadRequired only on Yes; on No nothing is published.
        /// </summary>
        protected void NotifySceneReloadRequired(Window parent)
        {
            if (MessageBox.Show(
                parent,
                "This change requires the ProRender scene to be reloaded before taking effect. Do you want to reload the scene now?",
                "ProRender Scene Reload Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Events.Publish(new SceneReloadRequired());
            }
        }
    }
}
