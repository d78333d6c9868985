/*
 * Ribbon-styled window implementing ITypeSelector; its code-behind does nothing beyond loading its
 * XAML layout in the constructor.
 */
using Fluent;
using Normevex.Client.CMS.Windows;
using Normevex.Core.Interfaces;
using System.Windows;

namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Interaction logic for TypeSelector.xaml
    /// </summary>
    public partial class TypeSelector : RibbonWindow, ITypeSelector
    {
        public TypeSelector()
        {
            InitializeComponent();
        }
    }
}
