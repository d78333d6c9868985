namespace Normevex.Client.CMS.Windows
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for PlotsResources.xaml
    /// </summary>
    public partial class PlotsResources : ResourceDictionary, System.Windows.Markup.IComponentConnector
    {
    }
}
