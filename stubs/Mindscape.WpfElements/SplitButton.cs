// Stand-in for the Mindscape WPF Elements library: only the members this project calls. Written from its callers.
namespace Mindscape.WpfElements
{
    using System.Collections.ObjectModel;
    using System.Windows.Controls;

    /// <summary>
    /// A button with a drop-down list of further items.
    /// </summary>
    public class SplitButton : Button
    {
        private readonly ObservableCollection<object> dropDownItems = new ObservableCollection<object>();

        public ObservableCollection<object> DropDownItems
        {
            get { return dropDownItems; }
        }
    }
}
