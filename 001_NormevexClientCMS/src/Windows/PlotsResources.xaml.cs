namespace Normevex.Client.CMS.Windows
{
	using System.Windows;

	using Normevex.CoreDisplay.ViewModels;

	/// <summary>
	/// Interaction logic for PlotsResources.xaml
	/// </summary>
	public partial class PlotsResources : System.Windows.ResourceDictionary, System.Windows.Markup.IComponentConnector
    {
		/// <summary>
		/// Hands the loaded plot element to its view model, whose context menu copies it as an image.
		/// </summary>
		private void OnPlotLoaded(object sender, RoutedEventArgs e)
		{
			var element = (FrameworkElement)sender;
			(element.DataContext as PlotViewModel)?.PlotLoadedCommand.Execute(element);
		}
    }
}
