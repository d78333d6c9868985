using System.Collections.ObjectModel;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.ViewModels
{
    /// <summary>
    /// The bread crumb trail: the locations from the root down to the selected one.
    /// </summary>
    public class BreadCrumbViewModel
    {
        public ObservableCollection<Location> Items { get; } = new ObservableCollection<Location>();
    }
}
