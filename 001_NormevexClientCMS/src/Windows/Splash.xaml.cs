/*
 * Splash window that exposes text and image properties and a list of upgrades for its XAML to
 * show; clicking anywhere hides it rather than closing it.
 */
namespace Normevex.Client.CMS.Windows
{
	using System;
	using System.Collections.ObjectModel;
	using System.Windows;
	using System.Windows.Input;
	using System.Windows.Interop;

	/// <summary>
	/// Interaction logic for Splash.xaml
	/// </summary>
	public partial class Splash : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        public Splash()
        {
            // Upgrades is created before InitializeComponent, so it is non-null from construction
            // onward.
            this.Upgrades = new ObservableCollection<string>( );
            this.InitializeComponent( );
        }

        public ObservableCollection<string> Upgrades { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationType { get; set; }

        /// <summary>
        /// Read from the assembly that declares the runtime type, in the four-part form, e.g.
        /// 1.2.3.4.
        /// </summary>
        public string Version
        {
            get
            {
                return this.GetType( ).Assembly.GetName( ).Version.ToString( );
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Like the other plain properties, this raises no change notification, so it should be set
        /// before the window's bindings read it.
        /// </summary>
        public Visibility LabelVisible { get; set; }

        public string ImageSource { get; set; }
    }
}
