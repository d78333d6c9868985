/*
 * Hosts the CMS ribbon window. The type's static constructor merges a light theme into the
 * application resources. Each instance builds a string-table helper whose two commands produce a
 * translation document or resgen input, and command bindings are applied once the window has
 * loaded.
 */
using Normevex.Core.Client;
using Normevex.Core.Client.Translations;
using Normevex.Core.Interfaces;
using System;
using System.Windows;
using System.Windows.Input;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for CMSWindow.xaml
    /// </summary>
    public partial class CMSWindow : Fluent.RibbonWindow, System.Windows.Forms.IWin32Window
    {
        static CMSWindow()
        {
            // Runs once per process, before the first window is created, so Application.Current
            // must exist by then. If the loaded component is not a ResourceDictionary, the as cast
            // yields null and the check skips merging.
            ResourceDictionary prev = Application.LoadComponent(new Uri("/Normevex.Client.CMS;component/Themes/LightStyle.xaml", UriKind.Relative)) as ResourceDictionary;
            if (prev != null)
            {
                Application.Current.Resources.MergedDictionaries.Add(prev);
            }
        }

        public CMSWindow(bool isAdministration = false)
        {
            InitializeComponent();
            Loaded += DisplayWindow_Loaded;

            // The store is looked up when the window is built, so it must already be registered.
            // Both commands share this one builder.
            BuildStringTable stringTableBuilder = new(Core.Client.Helpers.All.AllStores[Stores.SpecimenStore]);
            CreateTranslationWorksheet = new ParameterlessDelegateCommand(
                    () => stringTableBuilder.ExecuteBuildTranslationDocument("Strings.resx", true));

            BuildResgenInputStrings = new ParameterlessDelegateCommand(
                    () => stringTableBuilder.ExecuteBuildResgenInputStrings(string.Empty));
        }

        public ICommand CreateTranslationWorksheet { get; set; }
        public ICommand BuildResgenInputStrings { get; set; }

        private void DisplayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor, once the window's XAML content
            // exists.
            UI.ApplyCommandBindings(this);
        }

        #region Local Method Event Implementation

        private void CloseCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region Implementation of IWin32Window

        /// <summary>
        /// Gets the handle to the window represented by the implementer.
        /// </summary>
        /// <returns>
        /// A handle to the window represented by the implementer.
        /// </returns>
        public IntPtr Handle { get; }

        #endregion
    }
}
