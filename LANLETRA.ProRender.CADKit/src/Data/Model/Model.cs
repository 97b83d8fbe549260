using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LANLETRA.ProRender.CADKit.Data.Model
{
    /// <summary>
    /// Base of the data models and view models. A real change made through SetProperty or
    /// SetDouble runs PreSetProperty, the assignment, PostSetProperty, then NotifyPropertyChanged
    /// and Changed. Inside a batch the notification and Changed are held back; the outermost
    /// EndBatchUpdate raises PropertyChanged for every property (null name) and calls Changed once,
    /// so a batch may also write fields directly.
    /// </summary>
    public abstract class Model : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of open batches; greater than zero while a batch is open.
        /// </summary>
        protected int _batchUpdateDepth;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false, and does nothing else, when the value equals the field.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            T oldValue = field;

            PreSetProperty(propertyName, value, oldValue);

            field = value;

            PostSetProperty(propertyName, value, oldValue);

            if (_batchUpdateDepth <= 0)
            {
                NotifyPropertyChanged(propertyName);
                Changed();
            }

            return true;
        }

        /// <summary>
        /// The value is rounded to the given number of decimals (0 to 15) and stored rounded, so
        /// differences below that precision are no change: with 8 decimals 0.1 + 0.2 sets 0.3.
        /// </summary>
        protected bool SetDouble(ref double field, double value, int decimals, [CallerMemberName] string propertyName = null)
        {
            return SetProperty(ref field, Math.Round(value, decimals), propertyName);
        }

        /// <summary>
        /// A null name tells listeners that every property changed.
        /// </summary>
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs before the field is assigned; the field still holds oldValue.
        /// </summary>
        protected virtual void PreSetProperty<T>(string propertyName, T newValue, T oldValue)
        {
        }

        /// <summary>
        /// Runs after the field is assigned and before any notification.
        /// </summary>
        protected virtual void PostSetProperty<T>(string propertyName, T newValue, T oldValue)
        {
        }

        protected virtual void BeginBatchUpdate()
        {
            _batchUpdateDepth++;
        }

        /// <summary>
        /// Only the call that closes the outermost batch notifies and calls Changed.
        /// </summary>
        protected void EndBatchUpdate()
        {
            _batchUpdateDepth--;

            if (_batchUpdateDepth > 0)
            {
                return;
            }

            _batchUpdateDepth = 0;

            NotifyPropertyChanged(null);
            Changed();
        }

        /// <summary>
        /// Called once per change: after each property set outside a batch and at the end of the
        /// outermost batch. Models publish their data from here.
        /// </summary>
        protected virtual void Changed()
        {
        }
    }
}
