using System.Collections.ObjectModel;
using Normevex.CoreDisplay.Interfaces;
using System.Windows;
using System.Windows.Controls;
using Normevex.Core;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for PlotPageNavigator.xaml
    /// </summary>
    public partial class PlotPageNavigator : UserControl
    {
        #region Dependency Properties
        // Collection of IPage used to bind with the ListView on the UI
        public static readonly DependencyProperty PagesBindingProperty =
            DependencyProperty.Register("Pages", typeof(ObservableCollection<IPage>), typeof(PlotPageNavigator));

        // The currently selected page
        public static readonly DependencyProperty SelectedPageProperty =
            DependencyProperty.Register("SelectedPage", typeof(IPage), typeof(PlotPageNavigator));
        #endregion

        #region Properties
        /// <summary>
        /// Collection of IPage used to bind with the ListView on the UI
        /// </summary>
        public ObservableCollection<IPage> Pages
        {
            // The wrappers only call GetValue and SetValue, because bindings and XAML set the
            // registered "Pages" property directly. No default is registered, so this is null
            // until set.
            get { return (ObservableCollection<IPage>)GetValue(PagesBindingProperty); }
            set { SetValue(PagesBindingProperty, value); }
        }

        /// <summary>
        /// Returns the page currently selected
        /// </summary>
        public IPage SelectedPage
        {
            // Null until a page is set or selected.
            get { return (IPage)GetValue(SelectedPageProperty); }
            set { SetValue(SelectedPageProperty, value); }
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public PlotPageNavigator()
        {
            InitializeComponent();
        }
    }
}
