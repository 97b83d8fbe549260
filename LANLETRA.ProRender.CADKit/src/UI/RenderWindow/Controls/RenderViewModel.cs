/*
 * View model for choosing the render device. It lists the devices the engine reports and keeps
 * SelectedDevice in step with RenderModel.Device in both directions. It reacts to model changes by
 * rebuilding the list or asking for a scene reload. Changes from the model arrive through
 * OnModelPropertyChanged, and changes from the UI through the SelectedDevice setter.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.Engine.Core;
using System.Windows;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    class RenderViewModel : ControlViewModel
    {
        public ObservableCollection<Device> Devices { get; }

        private Device _selectedDevice;
        public Device SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                // The model is written only when SetProperty reports a change and the device is
                // not null; a null selection, as when no listed device matches the model, leaves
                // Model.Device unchanged.
                if (SetProperty(ref _selectedDevice, value) && _selectedDevice != null)
                {
                    Model.Device = _selectedDevice.Type;
                }
            }
        }

        public RenderModel Model { get; private set; }

        private RenderView _view;
        
        public RenderViewModel(RenderView view, IDataService data, ICommandService commands, IEventAggregator events)
            : base(data, commands, events)
        {
            _view = view;
            Devices = new ObservableCollection<Device>();
            Model = data.GetModel<RenderModel>();
            // Detached again in Dispose.
            Model.PropertyChanged += OnModelPropertyChanged;

            UpdateDeviceList();
        }

        public override void Dispose()
        {
            base.Dispose();
            Model.PropertyChanged -= OnModelPropertyChanged;
        }

        public void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;

            // A null property name means all properties changed, so every branch runs.
            if (propertyName == null || propertyName == nameof(RenderModel.AllowUncertifiedDevices))
            {
                UpdateDeviceList();
            }

            if (propertyName == null || propertyName == nameof(RenderModel.Device))
            {
                UpdateSelectedDevice();
            }

            if (propertyName == null || 
                propertyName == nameof(RenderModel.TextureCompressionEnabled) ||
                propertyName == nameof(RenderModel.Device))
            {
                // Texture compression or device changes ask for a scene reload through the window
                // that hosts the view.
                NotifySceneReloadRequired(Window.GetWindow(_view));
            }
        }

        private void UpdateDeviceList()
        {
            var renderDevices = RprDevices.GetRenderDevices(Model.AllowUncertifiedDevices).ToArray();

            Devices.Clear();

            foreach (var device in renderDevices)
            {
                // Devices outside the engine's whitelist are labelled, so "Device A" shows as
                // "Device A (uncertified)".
                string name = device.Name + (device.IsWhiteListed ? "" : " (uncertified)");

                Devices.Add(new Device(name, (RenderType)device.Type));
            }

            // Reselects by type, because the rebuilt list holds new Device objects.
            UpdateSelectedDevice();
        }

        private void UpdateSelectedDevice()
        {
            // SingleOrDefault gives null when no device has the model's type and throws when two
            // listed devices share it.
            SelectedDevice = Devices.SingleOrDefault(d => d.Type == Model.Device);
        }

        /// <summary>
        /// List entry that pairs a display label with the engine device type it selects.
        /// </summary>
        public class Device
        {
            public string Name { get; }

            public RenderType Type { get; }

            public Device(string name, RenderType type)
            {
                Name = name;
                Type = type;
            }
        }
    }
}
