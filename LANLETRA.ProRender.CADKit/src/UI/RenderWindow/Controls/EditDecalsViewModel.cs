/*
 * View model for editing decals; Initialize must run first, taking the parent's Decals collection,
 * the DecalsData and the starting selection. Renaming trims input and refuses names another decal
 * already uses, setting DuplicateName instead. Move commands reorder the selected decal's model
 * and keep that decal selected.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    internal class EditDecalsViewModel : Model
    {
        #region Private data members

        private DecalViewModel _selectedDecal;
        private bool _duplicateName;
        private DecalsViewModel _parent;

        #endregion

        #region Public properties

        public ObservableCollection<DecalViewModel> Decals { get; private set; }
        public DecalViewModel SelectedDecal
        {
            get => _selectedDecal;
            set => SetProperty(ref _selectedDecal, value);
        }

        public string Name
        {
            get => SelectedDecal == null ? "" : SelectedDecal.Model.Name;
            set
            {
                // Requires a selected decal and a non-null value; "  A " is checked and stored as
                // "A", and on a duplicate the model is left unchanged.
                var name = value.Trim();
                DuplicateName = HasDuplicateName(name);
                if (DuplicateName)
                    return;
                SelectedDecal.Model.Name = name;
            }
        }

        public bool DuplicateName
        {
            get => _duplicateName;
            set => SetProperty(ref _duplicateName, value);
        }

        public ICommand MoveUpCommand => new DelegateCommand(MoveUp);
        public ICommand MoveDownCommand => new DelegateCommand(MoveDown);

        public DecalsData DecalsData { get; private set; }

        #endregion

        public EditDecalsViewModel()
        {
            Decals = new ObservableCollection<DecalViewModel>();
        }

        public void Initialize(DecalsViewModel parent, DecalsData decalsData, DecalViewModel selected)
        {
            _parent = parent;
            DecalsData = decalsData;
            // The parent's collection instance is shared, not copied, and the one made in the
            // constructor is dropped.
            Decals = parent.Decals;
            NotifyPropertyChanged(nameof(Decals));
            SelectedDecal = selected;
        }

        protected override void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
            // A new selection refreshes Name and clears a duplicate flag left from the previous
            // decal; the nested Name call re-enters here without recursing further.
            if (propertyName == nameof(SelectedDecal))
            {
                NotifyPropertyChanged(nameof(Name));
                DuplicateName = false;
            }
        }

        #region Command handling

        private void MoveUp()
        {
            var index = Decals.IndexOf(SelectedDecal);
            // Index 0 is already first, and -1 means the selection is not in the list.
            if (index <= 0)
                return;

            SelectedDecal.Model.MoveUp();
            NotifyPropertyChanged(nameof(Decals));
            // Expects Decals to already show the model's new order, so the moved decal stays
            // selected.
            SelectedDecal = Decals[index - 1];
        }

        private void MoveDown()
        {
            var index = Decals.IndexOf(SelectedDecal);
            // Last position or not found: with 3 decals, index 2 returns.
            if (index < 0 || index >= Decals.Count - 1)
                return;

            SelectedDecal.Model.MoveDown();
            NotifyPropertyChanged(nameof(Decals));
            SelectedDecal = Decals[index + 1];
        }

        #endregion

        private bool HasDuplicateName(string name)
        {
            // Matches come from DecalsData, not the view models; renaming selected "A" to "A"
            // finds one match, its own DecalData, so no duplicate.
            var decals = DecalsData.Decals.FindAll(d => d.Name == name);
            // Duplicated name if there are more than one decal with the selected name,
            // or if there is one and it isn't the currently selected decal
            return decals.Count > 1 || (decals.Count > 0 && decals[0] != SelectedDecal.DecalData);
        }
    }
}
