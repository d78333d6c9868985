using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Normevex.Core.Client
{
    /// <summary>
    /// The WPF application of a client: it merges the client's resource dictionaries and is the
    /// main window's data context, holding the client's view models.
    /// </summary>
    public class CoreApplication : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// The container the application was built from; set by ApplicationModule.Run while it
        /// lives.
        /// </summary>
        public static Autofac.IContainer Container { get; set; }

        public CoreApplication(string[] resources, IEnumerable<ViewModel> viewModels)
        {
            UI.Attach(Dispatcher);
            ViewModels = viewModels.ToList();

            foreach (var resource in resources)
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(resource, UriKind.RelativeOrAbsolute) });
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IList<ViewModel> ViewModels { get; }

        /// <summary>
        /// Once the client's services run, the window reads every application property again.
        /// </summary>
        public void Start()
        {
            UI.Update(() => ChangeProperty(string.Empty));
        }

        protected void ChangeProperty(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Reads an on/off setting given as "name=value" (or as the bare name, meaning on) on the
        /// command line only; off when it is not given or the value is not a bool.
        /// </summary>
        public static bool DetermineToggleParameterValue(ICollection<string> args, string name)
        {
            string value = null;
            foreach (var arg in args ?? new string[0])
            {
                var parts = arg.Split('=');
                if (parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = parts.Length == 1 ? bool.TrueString : parts[1];
                }
            }

            bool result;
            return bool.TryParse(value?.Trim(), out result) && result;
        }
    }
}
