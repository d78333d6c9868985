/*
 * A delegate command for context menu items that also exposes an icon key, an enabled flag and a
 * checked state read by reflection from its parameter. Setting Parameter moves the property-change
 * subscription to the new object. When that object reports a change to the property named by
 * IsCheckedPropertyPath, or to all properties, the command raises IsChecked changed and bound menu
 * items read it again.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Interfaces;

namespace Setpoint.Core.Client
{
    /// <summary>
    ///     For displaying context menu items and allowing for various customizations including IsChecked and IsEnabled.
    /// </summary>
    public class ContextMenuCommand<T> : DelegateCommand<T>, INotifyPropertyChanged
    {
        private ICommand proxyCommand;
        private T parameter;

        public ContextMenuCommand(Func<T, bool> canExecute, Action<T> execute)
            : base(canExecute, execute)
        {
            IsEnabled = true;
        }

        /// <summary>
        /// The finalizer detaches from the proxy command and the parameter. The parameter's
        /// subscription keeps this command reachable, so the finalizer runs only once both are
        /// unreachable.
        /// </summary>
        ~ContextMenuCommand()
        {
            if (proxyCommand != null)
            {
                proxyCommand.CanExecuteChanged -= ProxyCommandOnCanExecuteChanged;
                proxyCommand = null;
            }

            var npc = Parameter as INotifyPropertyChanged;
            if (npc != null) npc.PropertyChanged -= ObserverOnPropertyChanged;
        }

        public T Parameter
        {
            get { return parameter; }
            set
            {
                var npc = Parameter as INotifyPropertyChanged;
                if (npc != null) npc.PropertyChanged -= ObserverOnPropertyChanged;
                parameter = value;
                npc = Parameter as INotifyPropertyChanged;
                if (npc != null) npc.PropertyChanged += ObserverOnPropertyChanged;
            }
        }

        private void ObserverOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A null or empty property name means all properties changed.
            if (string.IsNullOrEmpty(propertyChangedEventArgs.PropertyName) ||
                propertyChangedEventArgs.PropertyName.Equals(IsCheckedPropertyPath))
                OnPropertyChanged("IsChecked");
        }

        public string IconKey { get; set; }

        public string IsCheckedPropertyPath { get; set; }

        public bool IsChecked
        {
            get
            {
                if (string.IsNullOrEmpty(IsCheckedPropertyPath))
                    return false;

                // GetProperty takes a single property name, not a dotted path. A missing or
                // non-bool property yields false, while a null Parameter with a path set throws.
                var prop = Parameter.GetType().GetProperty(IsCheckedPropertyPath);
                return prop != null && prop.PropertyType == typeof (bool) && (bool) prop.GetValue(Parameter);
            }
            // The assigned value is ignored; setting only prompts bindings to read the getter
            // again.
            set { OnPropertyChanged("IsChecked"); }
        }

        public bool IsEnabled { get; set; }

        private void ProxyCommandOnCanExecuteChanged(object sender, EventArgs eventArgs)
        {
            Changed();
        }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
