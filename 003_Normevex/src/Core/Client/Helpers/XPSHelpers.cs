/*
 * Reads the bookmarks of an XPS file and finds them again in a loaded FixedDocumentSequence.
 * GetBookmarks opens the package and reads the document sequence. For each document it pairs the
 * page link targets with outline entries from that document's structure part, producing
 * XPSBookmark items in document order. An XPSBookmark later walks the visual trees of the
 * displayed pages to find the element named after its link target, and can scroll that element
 * into view. GetPackValues is the shared reader that turns XPath matches into attribute
 * dictionaries.
 */
using Normevex.Core.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace Normevex.Core.Client.Helpers
{
    public class XPSBookmark
    {
        /// <summary>
        /// One-based index of the source document within the document sequence, as set by
        /// GetBookmarks.
        /// </summary>
        public int Sequence { get; set; }
        /// <summary>
        /// Link target name, matched against element names on the rendered pages.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// Lets list controls show the outline description.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }
        public bool GotoBookmarkElement(FixedDocumentSequence fixdoc)
        {
            // Pages are searched in order from the first, across the whole sequence whatever
            // Sequence holds, and the first match wins.
            for (int i = 0; i < fixdoc.DocumentPaginator.PageCount; i++)
            {
                DocumentPage page = fixdoc.DocumentPaginator.GetPage(i);
                FrameworkElement found = FindBookmarkElement(page.Visual);
                if (found != null)
                {
                    Log.AtDebug("bringing element to front " + found.ToString());
                    found.BringIntoView();
                    return true;
                }
            }
            return false;
        }
        public FrameworkElement FindBookmarkElement(FixedDocumentSequence fixdoc)
        {
            for (int i = 0; i < fixdoc.DocumentPaginator.PageCount; i++)
            {
                DocumentPage page = fixdoc.DocumentPaginator.GetPage(i);
                FrameworkElement found = FindBookmarkElement(page.Visual);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
        /// <summary>
        /// Depth-first, pre-order search: a node is checked before its children. A named element of
        /// another type is passed over, but its children are still searched.
        /// </summary>
        private FrameworkElement FindBookmarkElement(DependencyObject d)
        {
            FrameworkElement ret = d as FrameworkElement;
            if (ret != null && ret.Name == this.Name)
            {
                if (ret is FixedPage
                    || ret is System.Windows.Shapes.Path
                    || ret is Canvas
                    || ret is Glyphs)
                {
                    return ret;
                }
            }
            int count = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < count; i++)
            {
                ret = FindBookmarkElement(VisualTreeHelper.GetChild(d, i));
                if (ret != null)
                {
                    return ret;
                }
            }
            return null;
        }
    }
    public class XPSBookmarks : IEnumerable<XPSBookmark>
    {
        List<XPSBookmark> list;
        private XPSBookmarks(List<XPSBookmark> list)
        {
            this.list = list;
        }
        /// <summary>
        /// Exceptions from opening or parsing the package reach the caller; nothing is caught here.
        /// </summary>
        public static XPSBookmarks GetBookmarks(string xpsFilePath)
        {
            List<XPSBookmark> list = new List<XPSBookmark>();
            using (Package pack = Package.Open(xpsFilePath, FileMode.Open, FileAccess.Read))
            {
                List<Dictionary<string, string>> docs =
                    GetPackValues(pack, "/FixedDocSeq.fdseq"
                    , "_:FixedDocumentSequence/_:DocumentReference/@Source");
                // i starts at 1 so it can serve directly as the bookmark Sequence.
                for (int i = 1; i <= docs.Count; i++)
                {
                    Dictionary<string, string> d = docs[i - 1];
                    List<Dictionary<string, string>> lts =
                        GetPackValues(pack, d[string.Empty]
                        , "_:FixedDocument/_:PageContent/_:PageContent.LinkTargets/_:LinkTarget/@Name");

                    // The structure part sits beside the document part:
                    // "/Documents/1/FixedDoc.fdoc" becomes
                    // "/Documents/1/Structure/DocStructure.struct". A document without this part
                    // contributes no bookmarks.
                    string[] pathSegments = (d[string.Empty]).Split('/');
                    pathSegments[pathSegments.Length - 1] = "Structure/DocStructure.struct";
                    string structPath = string.Join("/", pathSegments);
                    List<Dictionary<string, string>> structs =
                        !pack.PartExists(new Uri(structPath, UriKind.Relative))
                        ? new List<Dictionary<string, string>>()
                        : GetPackValues(pack, structPath
                        , "_:DocumentStructure/_:DocumentStructure.Outline/_:DocumentOutline/_:OutlineEntry");

                    foreach (Dictionary<string, string> lt in lts)
                    {
                        // An attribute node has no attributes of its own, so its value sits under
                        // the empty key.
                        string ltlink = lt[string.Empty];
                        foreach (Dictionary<string, string> outlineentry in structs)
                        {
                            // Each OutlineEntry needs OutlineTarget and Description attributes, or
                            // the dictionary indexer throws KeyNotFoundException.
                            string ostarget = outlineentry["OutlineTarget"];
                            // An entry matches when its target ends in "#" plus the link name, for
                            // example "FixedDoc.fdoc#Intro" for "Intro". Only the first matching
                            // entry is used, and link targets with no entry are skipped.
                            if (ostarget.EndsWith("#" + ltlink))
                            {
                                XPSBookmark bm = new XPSBookmark();
                                bm.Sequence = i;
                                bm.Name = ltlink;
                                bm.Description = outlineentry["Description"];
                                bm.Target = ostarget;
                                list.Add(bm);
                                break;
                            }
                        }
                    }
                }
                pack.Close();
            }
            return new XPSBookmarks(list);
        }
        static List<Dictionary<string, string>> GetPackValues(Package pack, string fileName, string xpath)
        {
            List<Dictionary<string, string>> retval = new List<Dictionary<string, string>>();
            PackagePart pp = pack.GetPart(new Uri(fileName, UriKind.Relative));
            using (Stream s = pp.GetStream())
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the loader fetches no external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(s);
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                // XPath 1.0 has no default namespace, so the root element's namespace is bound to
                // "_" and the expressions use _: prefixes.
                ns.AddNamespace("_", doc.DocumentElement.NamespaceURI);
                foreach (XmlNode node in doc.SelectNodes(xpath, ns))
                {
                    Dictionary<string, string> dback = new Dictionary<string, string>();
                    if (node.Attributes != null)
                    {
                        foreach (XmlAttribute attr in node.Attributes)
                        {
                            dback.Add(attr.Name, attr.Value);
                        }
                    }
                    // The empty key holds the node's inner XML, which for an attribute node is its
                    // value; callers read paths and names from it.
                    dback.Add(string.Empty, node.InnerXml);
                    retval.Add(dback);
                }
            }
            return retval;
        }

        public List<XPSBookmark> FindByDescription(string description)
        {
            // Exact, case-sensitive match that may return several bookmarks or an empty list.
            return list.FindAll(bm => bm.Description == description);
        }

        public XPSBookmark this[int index]
        {
            get { return list[index]; }
        }

        #region IEnumerable<XPSBookmark> Members

        public IEnumerator<XPSBookmark> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        #endregion
    }
}
