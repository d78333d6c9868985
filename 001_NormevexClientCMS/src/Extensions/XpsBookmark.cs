using Normevex.Core;

namespace Normevex.Client.CMS.Extensions
{
    public class XpsBookmark
    {
        public int Sequence { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Target { get; set; }

        public override string ToString()
        {
            return Description;
        }
        /// <summary>
        /// Searches the xps fixed document to find bookmark, when found, brings it into view.
        /// </summary>
        /// <param name="fixdoc">XPS fixed document</param>
        /// <returns>True if found target bookmark</returns>
        public bool GotoBookmarkElement(System.Windows.Documents.FixedDocumentSequence fixdoc)
        {
            // Pages are searched in order, so only the first element matching Name is brought into
            // view; false means no page holds it.
            for (var i = 0; i < fixdoc.DocumentPaginator.PageCount; i++)
            {
                // find the next Bookmark element in the page
                var page = fixdoc.DocumentPaginator.GetPage(i);
                var element = FindBookmarkElement(page.Visual);
                if (element != null)
                {
                    Log.AtDebug("bringing element to front " + element);
                    element.BringIntoView();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches visual tree for a specific element. Search is terminated once the element is found.
        /// </summary>
        /// <param name="d">Visual element (dependency object) to search in</param>
        /// <returns>Found element or null if no element was found</returns>
        private System.Windows.FrameworkElement FindBookmarkElement(System.Windows.DependencyObject d)
        {
            System.Windows.FrameworkElement fe = d as System.Windows.FrameworkElement;
            // Only fixed pages, paths, canvases and glyphs are name-tested; other element types
            // are still walked for children but never match.
            if (fe is not null
                && (fe is System.Windows.Documents.FixedPage || fe is System.Windows.Shapes.Path ||
                   fe is System.Windows.Controls.Canvas || fe is System.Windows.Documents.Glyphs))
            {
                // Do name match test here
                if (fe.Name == Name)
                    return fe;
            }
            // Recursively enumerate children
            int childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
            // Depth-first search: a match on a parent wins over any match among its children.
            for (var n = 0; n < childrenCount; n++)
            {
                fe = FindBookmarkElement(System.Windows.Media.VisualTreeHelper.GetChild(d, n));
                if (fe is not null)
                    return fe;
            }
            return null;
        }
    }
}
