/*
 * Keeps a list of decal view models in step with the decal model, newest first, and tracks which
 * one is selected. Model change events lead to an add, remove or reorder, or else to a full
 * rebuild. A dictionary keyed by decal id lets reorder and remove reuse the existing view models.
 * Initialize must run before the list is first built, because every decal view model is given the
 * frame buffers it stores. Surface events go only to the selected decal, and unit changes are
 * pushed to a converter resource on the view.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.CADKit.UI.Mvvm.Converters;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    internal class DecalsViewModel : ControlViewModel, IEventHandler<DecalsModelChanged>, IEventHandler<ControlSurfaceEvent>, IEventHandler<UnitsChanged>
    {
        public ObservableCollection<DecalViewModel> Decals { get; private set; }
        public DecalViewModel SelectedDecal
        {
            get
            {
                return _selectedDecal;
            }
            set
            {
                // A null value is ignored while the model still holds decals, so some decal stays
                // selected whenever one exists; null is accepted only once the model is empty.
                if (Model.Decals.Count > 0 && value == null)
                {
                    return;
                }

                DecalViewModel oldValue = _selectedDecal;
                // Deselected and Selected run only when the value really changed to a non-null
                // decal; clearing the selection to null does not call Deselected on the old one.
                if (SetProperty(ref _selectedDecal, value, nameof(SelectedDecal)) && _selectedDecal != null)
                {
                    oldValue?.Deselected();
                    _selectedDecal.Selected();
                }
            }
        }
        public UnitsData Units
        {
            get
            {
                return _units;
            }
            set
            {
                if (SetProperty(ref _units, value, nameof(Units)))
                {
                    ((UnitsConverter)_view.FindResource("UnitsConverter")).Units = _units;
                }
            }
        }

        public ICommand NewDecalCommand
        {
            get
            {
                // Each read of a command property builds a new DelegateCommand instance.
                return new DelegateCommand(NewDecal);
            }
        }
        public ICommand EditDecalCommand
        {
            get
            {
                return new DelegateCommand(EditDecals);
            }
        }
        public ICommand DeleteDecalCommand
        {
            get
            {
                return new DelegateCommand(DeleteDecal);
            }
        }

        public DecalsModel Model { get; private set; }

        public ModelData ModelData
        {
            get
            {
                // This is read live from the data service on every access and may be null when no
                // model is active, which HasModelData and UpdateDecalViewModels check.
                return Data.IntermediateData.ActiveModelData;
            }
        }
        private DecalsData DecalsData
        {
            get
            {
                return Data.SceneData.Decals;
            }
        }
        private bool HasModelData
        {
            get
            {
                return ModelData != null;
            }
        }

        private DecalsView _view;
        private RprRenderer _renderer;
        private FrameBuffers _frameBuffers;
        /// <summary>
        /// Maps a decal data id to its view model and must hold exactly the items in Decals;
        /// reorder and remove index it directly, so a missing id throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, DecalViewModel> _decalsMap;
        private DecalViewModel _selectedDecal;

        private UnitsData _units;
        private const string FileP2DExtension = ".p2d";

        /// <summary>
        /// Created on first use and then reused, so EditDecals can show or hide the same window.
        /// </summary>
        private EditDecalsView _editDecalsWindow;

        public DecalsViewModel(DecalsView view, RprRenderer renderer, IDataService data, ICommandService commands, IEventAggregator events)
            : base(data, commands, events)
        {
            _view = view;
            _renderer = renderer;
            _decalsMap = new Dictionary<string, DecalViewModel>();

            Model = data.GetModel<DecalsModel>();
            Decals = new ObservableCollection<DecalViewModel>();
        }
        public override void Dispose()
        {
            // The base is disposed first, then each child view model, before both collections are
            // dropped.
            base.Dispose();
            foreach (DecalViewModel decalVM in Decals)
            {
                decalVM.Dispose();
            }
            Decals = null;
            _decalsMap = null;
        }

        public void Initialize(FrameBuffers frameBuffers)
        {
            _frameBuffers = frameBuffers;

            // Going through the Units setter also updates the view's units converter.
            Units = Data.IntermediateData.Units;

            UpdateDecalViewModels();
        }
        public void Hidden()
        {
            ResetSelecting();
        }
        /// <summary>
        /// Appends a counter to the original name until it is unused. Example: with "Decal" and
        /// "Decal 2" taken, "Decal" tries "Decal 2", then returns "Decal 3". An unused name is
        /// returned unchanged.
        /// </summary>
        public string GetNextDecalName(string name)
        {
            int count = 2;
            string next = name;
            while (DecalsData.Decals.Any(d => d.Name == next))
            {
                next = name + " " + (count++);
            }

            return next;
        }

        public void MouseOverTargetObject(DecalViewModel.TargetObject target)
        {
            if (target == null)
            {
                // A null target publishes a body of null and a face of -1 to clear any mesh
                // highlight.
                Events.Publish(new HighlightMeshes(null, -1));
                return;
            }

            Events.Publish(new HighlightMeshes(target.BodyId, target.FaceId));
        }

        public override void Handle(ModelDataChanged message)
        {
            base.Handle(message);
            UpdateDecalViewModels();
        }
        public void Handle(DecalsModelChanged message)
        {
            // Precedence is added, then removed, then reordered; a message with none of these
            // falls through to a full rebuild.
            if (message.AddedDecal != null)
            {
                AddDecalViewModel(message.AddedDecal);
                return;
            }
            else if (message.RemovedDecal != null)
            {
                RemoveDecalViewModel(message.RemovedDecal);
                return;
            }
            else if (message.Reordered == true)
            {
                ReorderDecalViewModels();
                return;
            }

            UpdateDecalViewModels();
        }
        public void Handle(UnitsChanged message)
        {
            Units = message.Units;

            if (SelectedDecal != null)
            {
                SelectedDecal.UnitsChanged();
            }

            // Raised again even if the setter saw the same value and so raised nothing.
            NotifyPropertyChanged(nameof(Units));
        }

        public void Handle(ControlSurfaceEvent message)
        {
            if (SelectedDecal == null)
            {
                return;
            }

            SelectedDecal.Handle(message);
        }

        private void NewDecal()
        {
            // The dialog opens in the remembered folder, and the chosen file's folder is saved for
            // the next use.
            var dlg = ImageFileUtility.GetFileOpenDialog(GetCurrentDirectory(ModelData.Directory), null);

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            SetCurrentDirectory(Path.GetDirectoryName(dlg.FileName));

            Model.NewDecal(dlg.FileName);
            // AddDecalViewModel inserts new decals at index 0, so scrolling to the top brings the
            // new entry into view.
            _view.ScrollableArea.ScrollToTop();
            _view.ObjectsExpander.IsExpanded = true;
        }
        private void EditDecals()
        {
            if (_editDecalsWindow == null)
            {
                _editDecalsWindow = new EditDecalsView(Window.GetWindow(_view));
            }

            // A second invocation while the window is open hides it instead of reinitializing it.
            if (_editDecalsWindow.IsVisible)
            {
                _editDecalsWindow.Hide();
                return;
            }

            _editDecalsWindow.Initialize(this, DecalsData, SelectedDecal);
            _editDecalsWindow.Show();
        }
        private void DeleteDecal()
        {
            if (SelectedDecal == null)
            {
                return;
            }

            var result = MessageBox.Show("Are you sure you want to delete this decal?",
                "Delete Decal", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Picking modes are switched off before the decal goes away; SelectedDecal still
            // refers to it when its id is read on the next line.
            ResetSelecting();
            Model.DeleteDecal(SelectedDecal.Model.Data.Id);
        }

        private void UpdateDecalViewModels()
        {
            if (!HasModelData)
            {
                return;
            }

            // The selected id is captured before the clear so the selection can be restored on the
            // rebuilt objects, or it falls back to the first entry.
            string prevId = SelectedDecal != null ? SelectedDecal.DecalData.Id : null;

            ClearDecalViewModels();
            // The model order is reversed for display. Example: model [A, B, C] becomes list [C,
            // B, A], matching the insert-at-top used for new decals.
            foreach (DecalModel decalModel in Enumerable.Reverse(Model.Decals))
            {
                DecalViewModel decalVM = new DecalViewModel(this, _view, _renderer, _frameBuffers, decalModel, Data, Commands, Events);
                Decals.Add(decalVM);
                // Dictionary.Add throws if two decals share an id.
                _decalsMap.Add(decalModel.Data.Id, decalVM);
            }

            SelectDecal(prevId);
        }
        private void ReorderDecalViewModels()
        {
            IEnumerable<DecalModel> reversedDecals = Enumerable.Reverse(Model.Decals);

            string prevId = SelectedDecal != null ? SelectedDecal.DecalData.Id : null;

            // Unlike a rebuild, the existing view models are reused and not disposed, because only
            // their order changes.
            Decals.Clear();
            foreach (DecalModel decalModel in reversedDecals)
            {
                Decals.Add(_decalsMap[decalModel.Data.Id]);
            }

            SelectDecal(prevId);
            // Raised explicitly because SelectDecal usually picks the same object, and SetProperty
            // then reports no change.
            NotifyPropertyChanged(nameof(SelectedDecal));
        }
        private void AddDecalViewModel(DecalModel decalModel)
        {
            DecalViewModel decalVM = new DecalViewModel(this, _view, _renderer, _frameBuffers, decalModel, Data, Commands, Events);
            Decals.Insert(0, decalVM);
            _decalsMap.Add(decalModel.Data.Id, decalVM);

            SelectedDecal = decalVM;
            // A new decal is selected and immediately put into target-body picking mode.
            SelectedDecal.SelectingTargetBodies = true;
        }
        private void RemoveDecalViewModel(DecalModel decalModel)
        {
            string decalId = decalModel.Data.Id;
            DecalViewModel decalVM = _decalsMap[decalId];
            _decalsMap.Remove(decalId);
            Decals.Remove(decalVM);

            // If the removed decal was selected, or nothing was, the new top entry is chosen;
            // otherwise the current selection is kept.
            if (SelectedDecal == null || SelectedDecal == decalVM)
            {
                if (Decals.Count > 0)
                {
                    SelectedDecal = Decals[0];
                }
                else
                {
                    SelectedDecal = null;
                }
            }
        }
        private void ClearDecalViewModels()
        {
            foreach (DecalViewModel decalVM in Decals)
            {
                decalVM.Dispose();
            }

            Decals.Clear();
            _decalsMap.Clear();
        }

        private void SelectDecal(string id)
        {
            // Falls back from the remembered id to the first entry, and to null only when the list
            // is empty.
            if (!string.IsNullOrEmpty(id) && _decalsMap.ContainsKey(id))
            {
                SelectedDecal = _decalsMap[id];
            }
            else if (Decals.Count > 0)
            {
                SelectedDecal = Decals[0];
            }
            else
            {
                SelectedDecal = null;
            }
        }
        public void ResetSelecting()
        {
            // Turns off all three picking modes of the selected decal; with no selection there is
            // nothing to reset.
            if (SelectedDecal == null)
            {
                return;
            }

            SelectedDecal.SelectingPosition = false;
            SelectedDecal.SelectingTargetBodies = false;
            SelectedDecal.SelectingTargetFaces = false;
        }
    }
}
