/*
 * WPF code-behind for a splash window that exposes values for its markup: a list of upgrade
 * messages, an application type, the assembly version and an image path. A mouse press hides the
 * window rather than closing it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Normevex.Client.Windows
{
    /// <summary>
    /// Interaction logic for Splash.xaml
    /// </summary>
    public partial class Splash
    {
        public Splash()
        {
            // The list is created before InitializeComponent, so it is never null while the markup
            // loads.
            Upgrades = new ObservableCollection<string>();
            InitializeComponent();
        }

        public ObservableCollection<string> Upgrades { get; set; }

        public string ApplicationType { get; set; }

        public string Version
        {
            get { return GetType().Assembly.GetName().Version.ToString(); }
        }

        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Hide();
        }

        public string ImageName {get; set;}
        public string ImagePath
        {
            get
            {
                string dir = Path.GetDirectoryName(GetType().Assembly.Location);
                // Resolves ImageName next to the assembly's file. For example, "splash.png"
                // resolves into the folder that holds the assembly, and a rooted ImageName is
                // returned as is. A null ImageName makes Path.Combine throw.
                return Path.Combine(dir, ImageName);
            }
        }
    }
}
