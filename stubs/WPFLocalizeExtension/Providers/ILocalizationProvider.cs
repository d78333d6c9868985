// Stand-in for the WPF localization extension library: only the members this project calls. Written from its callers.
namespace WPFLocalizeExtension.Providers
{
    using System;
    using System.Windows;

    public delegate void ProviderErrorEventHandler(object sender, ProviderErrorEventArgs args);

    public interface ILocalizationProvider
    {
        event ProviderErrorEventHandler ProviderError;
    }

    public class ProviderErrorEventArgs : EventArgs
    {
        public ProviderErrorEventArgs(DependencyObject obj, string key, string message)
        {
            Object = obj;
            Key = key;
            Message = message;
        }

        public DependencyObject Object { get; private set; }

        public string Key { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Default provider for resource files.
    /// </summary>
    public class ResxLocalizationProvider : ILocalizationProvider
    {
        public event ProviderErrorEventHandler ProviderError;
    }
}
