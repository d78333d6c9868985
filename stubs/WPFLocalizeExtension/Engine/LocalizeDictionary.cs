// Stand-in for the WPF localization extension library: only the members this project calls. Written from its callers.
namespace WPFLocalizeExtension.Engine
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Threading;
    using WPFLocalizeExtension.Providers;

    /// <summary>
    /// Holds the culture the user interface is localized to.
    /// </summary>
    public class LocalizeDictionary : INotifyPropertyChanged
    {
        private static readonly LocalizeDictionary instance = new LocalizeDictionary();

        private CultureInfo culture = CultureInfo.CurrentUICulture;

        private LocalizeDictionary()
        {
            DefaultProvider = new ResxLocalizationProvider();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a key has no translation.
        /// </summary>
        public event EventHandler<MissingKeyEventArgs> MissingKeyEvent;

        public static LocalizeDictionary Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The culture of the single instance, or the thread's UI culture if none is set.
        /// </summary>
        public static CultureInfo CurrentCulture
        {
            get { return instance.Culture ?? CultureInfo.CurrentUICulture; }
        }

        public bool OutputMissingKeys { get; set; }

        public bool SetCurrentThreadCulture { get; set; } = true;

        public ILocalizationProvider DefaultProvider { get; set; }

        public CultureInfo Culture
        {
            get
            {
                return culture;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                if (Equals(culture, value))
                {
                    return;
                }

                culture = value;
                if (SetCurrentThreadCulture)
                {
                    Thread.CurrentThread.CurrentCulture = value;
                    Thread.CurrentThread.CurrentUICulture = value;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            }
        }
    }
}
