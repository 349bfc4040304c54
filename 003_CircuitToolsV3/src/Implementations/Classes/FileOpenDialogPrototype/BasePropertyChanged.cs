/*
 * Written for this project: the change-notification base of the session information view model
 * (CircuitTools.SessionInformationViewModel), whose setters call OnPropertyChanged with their own
 * property name.
 */
using System.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype
{
    public abstract class BasePropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Tells bindings that the named property has a new value.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
