/*
 * Reads an XPS package and pairs page link targets with document-outline entries to build a
 * read-only list of bookmarks. GetBookmarks walks the fixed-document sequence part. For each
 * referenced document it reads the link target names and the outline entries from the
 * Structure/DocStructure.struct part beside that document. GetPackValues is the shared XML reader:
 * it loads one package part, runs an XPath query and turns each matched node into a dictionary.
 * The instance holds the resulting list and exposes it only through an indexer and enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;

namespace Normevex.Client.CMS.Extensions
{
    public class XpsBookmarks : IEnumerable<XpsBookmark>
    {
        private readonly List<XpsBookmark> list;

        /// <summary>
        /// Private, so instances come only from GetBookmarks.
        /// </summary>
        private XpsBookmarks(List<XpsBookmark> list)
        {
            this.list = list;
        }

        public static XpsBookmarks GetBookmarks(string xpsFilePath)
        {
            var documentList = new List<XpsBookmark>();
            // FileMode.Open makes a missing file throw rather than be created, and the package is
            // opened read-only.
            using (var pack = Package.Open(xpsFilePath, FileMode.Open, FileAccess.Read))
            {
                // The query selects attribute nodes, which have no Attributes of their own, so
                // each dictionary holds only the empty key, mapped to one document's source path.
                var docSeqPackValues = GetPackValues(pack, "/FixedDocSeq.fdseq",
                    "_:FixedDocumentSequence/_:DocumentReference/@Source");
                // docCnt is 1-based and becomes the Sequence of every bookmark found in that
                // document.
                for (var docCnt = 1; docCnt <= docSeqPackValues.Count; docCnt++)
                {
                    var docSeq = docSeqPackValues[docCnt - 1];

                    var linkTargets = GetPackValues(pack, docSeq[string.Empty],
                        "_:FixedDocument/_:PageContent/_:PageContent.LinkTargets/_:LinkTarget/@Name");

                    // The structure part sits next to the document part: for a source of
                    // /Documents/1/FixedDoc.fdoc the last segment is replaced, giving
                    // /Documents/1/Structure/DocStructure.struct.
                    var docPaths =
                        docSeq[string.Empty].Split(new char[] { '/' });
                    docPaths[docPaths.Length - 1] = "Structure/DocStructure.struct";
                    var structPath = string.Join("/", docPaths);
                    // Outline entries are element nodes, so their dictionaries carry attributes
                    // such as OutlineTarget and Description under their own names.
                    var bookmarks = GetPackValues(pack, structPath,
                        "_:DocumentStructure/_:DocumentStructure.Outline/_:DocumentOutline/_:OutlineEntry");
                    foreach (var target in linkTargets)
                    {
                        var outlineTarget = target[string.Empty];
                        foreach (var outline in bookmarks)
                        {
                            var bookmarkTarget = outline["OutlineTarget"];
                            // An outline entry matches when its target ends in # plus the link
                            // target name. The break keeps only the first match, so each link
                            // target yields at most one bookmark.
                            if (bookmarkTarget.EndsWith("#" + outlineTarget))
                            {
                                var xpsBookmark = new XpsBookmark();
                                xpsBookmark.Sequence = docCnt;
                                xpsBookmark.Name = outlineTarget;
                                xpsBookmark.Description = outline["Description"];
                                xpsBookmark.Target = bookmarkTarget;
                                documentList.Add(xpsBookmark);
                                break;
                            }
                        }
                    }
                }

                pack.Close();
            }

            return new XpsBookmarks(documentList);
        }

        private static List<Dictionary<string, string>> GetPackValues(Package pack, string fileName, string xpath)
        {
            var docValues = new List<Dictionary<string, string>>();
            // Package.GetPart throws when the part is absent, so a document without a structure
            // part stops the whole read.
            var packPart = pack.GetPart(new Uri(fileName, UriKind.Relative));
            using (var fStream = packPart.GetStream())
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(fStream);

                //Create namespace resolver
                var nsResolver = new XmlNamespaceManager(xmlDoc.NameTable);
                // XPath 1.0 has no default namespace, so the document's namespace is bound to the
                // prefix _ that every query uses.
                nsResolver.AddNamespace("_", xmlDoc.FirstChild.NamespaceURI);

                var nodes = xmlDoc.SelectNodes(xpath, nsResolver);
                foreach (XmlNode node in nodes)
                {
                    var values = new Dictionary<string, string>();
                    if (node.Attributes != null)
                    {
                        foreach (XmlAttribute attribute in node.Attributes)
                        {
                            values.Add(attribute.Name, attribute.Value);
                        }
                    }

                    // The empty key holds the node's InnerXml; for an attribute node this is the
                    // attribute's value.
                    values.Add(string.Empty, node.InnerXml);
                    docValues.Add(values);
                }
            }

            return docValues;
        }

        public XpsBookmark this[int index]
        {
            get { return list[index]; }
        }

        public IEnumerator<XpsBookmark> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
