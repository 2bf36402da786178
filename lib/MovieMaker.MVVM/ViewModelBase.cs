/*
 * Gives view models property change notification, by the calling member's name or from a property
 * expression. SetProperty stores a value and notifies only on a real change. Dispose follows the
 * dispose pattern and leaves an empty hook for derived classes to override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace MovieMaker.MVVM
{
    /// <summary>
    /// Base of the view models: property change notification and disposal.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            // For () => Title this yields "Title". A body that is not a member access gives null,
            // and WPF bindings treat a null name as all properties changed.
            var member = property.Body as MemberExpression;
            OnPropertyChanged(member?.Member.Name);
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged; returns false when nothing changed.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Default equality uses Equals where a type overrides it and reference identity
            // otherwise.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
