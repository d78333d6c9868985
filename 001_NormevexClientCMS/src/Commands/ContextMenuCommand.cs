using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Commands
{
    /// <summary>
    /// DelegateCommand with Parameter storage and as a context menu item or menu seperator.
    /// 
    /// If an undo action, IsEnabled can be used to determine if the action was performed.
    /// If the action was performed then:
    /// a) Name should be as the desired action that can be undone.
    /// b) IconKey should be usable as a 'key' lookup in the clients resources to get an image for the action.
    /// 
    /// If a redo action, IsEnabled can be used to determine if the action was undone.
    /// If the action was undone then:
    /// a) Name should be as the desired action that can be performed.
    /// b) IconKey should be usable as a resource lookup in the clients resources to get an image for the action.
    /// </summary>
    public class ContextMenuCommand<T> : DelegateCommand<T>, INotifyPropertyChanged
    {
        /// <summary>
        /// Kept so the finalizer can unhook the CanExecuteChanged handler that the proxy
        /// constructor subscribed.
        /// </summary>
        private ICommand proxyCommand;
        private EventHandler proxyHandler;
        private T parameter;

        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Can be used for a delegate command that needs to be disabled / enabled
        /// rather then one that can have sub-items.
        /// </summary>
        public ContextMenuCommand(Func<T, bool> canExecute, Action<T> execute)
            : base(canExecute, execute)
        {
            // Every command starts enabled. IsEnabled is a plain flag that canExecute never
            // updates.
            IsEnabled = true;
        }

        /// <summary>
        /// If RoutedCommand is true then we don't have an effective way of
        /// determining if the command is to be enabled / disabled, the
        /// default behavior IS to allow the call to be performed.
        /// </summary>
        public ContextMenuCommand(ICommand proxyCommand, bool routedCommand = true)
            : this(val => routedCommand || proxyCommand.CanExecute(val), val => proxyCommand.Execute(val) )
        {
            this.proxyCommand = proxyCommand;
            // For a routed command the CanExecute lambda always returns true, so there is no need
            // to listen for CanExecuteChanged.
            if (!routedCommand)
            {
                // The handler holds this instance weakly, so a proxy that outlives the menu item
                // does not keep it reachable and the finalizer can unhook the handler.
                var command = new WeakReference(this);
                proxyHandler = (sender, eventArgs) =>
                    (command.Target as ContextMenuCommand<T>)?.ProxyCommandOnCanExecuteChanged(sender, eventArgs);
                this.proxyCommand.CanExecuteChanged += proxyHandler;
            }
        }

        /// <summary>
        /// Unhooks the handlers this instance added to the proxy command and to the current
        /// Parameter.
        /// </summary>
        ~ContextMenuCommand()
        {
            if (proxyCommand != null)
            {
                this.proxyCommand.CanExecuteChanged -= proxyHandler;
                proxyCommand = null;
            }

            var inpc = Parameter as INotifyPropertyChanged;
            if (inpc != null)
            {
                inpc.PropertyChanged -= ObserverOnPropertyChanged;
            }
        }
        
        public T Parameter
        {
            get { return parameter; }
            // Unsubscribe from the old value before replacing it, so that its changes stop raising
            // IsChecked. Only values that implement INotifyPropertyChanged are observed.
            set
            {
                var inpc = Parameter as INotifyPropertyChanged;
                if (inpc != null)
                {
                    inpc.PropertyChanged -= ObserverOnPropertyChanged;
                }
                parameter = value;
                inpc = Parameter as INotifyPropertyChanged;
                if (inpc != null)
                {
                    inpc.PropertyChanged += ObserverOnPropertyChanged;
                }
            }
        }

        private void ObserverOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A change to the property named by IsCheckedPropertyPath, or to all properties (a null
            // or empty name), is forwarded as an IsChecked change.
            if (string.IsNullOrEmpty(propertyChangedEventArgs.PropertyName) ||
                propertyChangedEventArgs.PropertyName.Equals(IsCheckedPropertyPath))
            {
                OnPropertyChanged("IsChecked");
            }
        }

        public string Name { get; set; }

        public string IconKey { get; set; }

        public string IsCheckedPropertyPath { get; set; }

        /// <summary>
        /// Reads a bool property on Parameter through reflection, named by IsCheckedPropertyPath.
        /// It returns false when the path is empty, the property does not exist, or the property is
        /// not a bool.
        /// </summary>
        public bool IsChecked
        {
            get 
            {
                if (string.IsNullOrEmpty(IsCheckedPropertyPath))
                {
                    return false;
                }
                var property = Parameter.GetType().GetProperty(IsCheckedPropertyPath);
                if (property != null)
                {
                    if (property.PropertyType == typeof(bool))
                    {
                        return (bool)property.GetValue(Parameter);
                    }
                }
                return false;
            }
            // The assigned value is discarded. Setting only raises a change so that bindings
            // re-read the value from Parameter.
            set
            {
                OnPropertyChanged("IsChecked");
            }
        }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// If SubItems is assigned then this ContextMenuCommand represents a sub-menu. Otherwise the ContextMenuCommand may be null (in which case
        /// it is a MenuSeperator), or it represents a simple menu item.
        /// </summary>
        public List<ICommand> SubItems { get; set; }

        /// <summary>
        /// Passes the proxy's CanExecuteChanged on through the base command's Changed().
        /// </summary>
        private void ProxyCommandOnCanExecuteChanged(object sender, EventArgs eventArgs)
        {
            Changed();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
