/*
 * Window holding bindable properties: a list of upgrade strings, an application type, the running
 * assembly's version and an image path. Clicking anywhere on it hides it instead of closing it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Normevex.Client.Windows
{
    public partial class Splash : Window
    {
        public Splash()
        {
            // The collection is created before InitializeComponent, so bindings set up while
            // loading the XAML already find a non-null list.
            this.Upgrades = new ObservableCollection<String>();
            InitializeComponent();
        }

        #region Properties

        public ObservableCollection<String> Upgrades { get; set; }

        public String ApplicationType { get; set; }

        public String Version { get { return this.GetType().Assembly.GetName().Version.ToString(); } }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) { this.Hide(); }
        public Visibility LabelVisible { get; set; }
        public String ImageName { get; set; }
        /// <summary>
        /// ImageName is joined to the folder of the assembly that defines this window's type, e.g.
        /// "logo.png" becomes "&lt;assembly folder&gt;/logo.png".
        /// </summary>
        public String ImagePath { get { return Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), ImageName); } }

        #endregion
    }
}
