/*
 * Resolves slash-separated relative paths between records. A static constructor builds a map from
 * each parent record type to the child types that name it through a ParentAttribute on their
 * ParentId property. GetRecord walks a path token by token, querying the store for children of
 * each mapped type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model.Meta;

namespace Normevex.Core.Model
{
    public class PathNavigator
    {
        private static Dictionary<Type, List<Type>> parent_children_map =
            new Dictionary<Type, List<Type>>();

        static PathNavigator()
        {
            foreach (var r in Assembly.GetAssembly(typeof(Record)).GetTypes())
            {
                if (r.IsSubclassOf(typeof(Record)))
                {
                    // Every Record subclass in the assembly is instantiated once here, so each
                    // needs a public parameterless constructor.
                    var x = (Record)Activator.CreateInstance(r);
                    var q = x as IChild2;
                    if (q != null)
                    {
                        var pprop = q.GetType().GetProperty("ParentId");
                        var pattr = pprop.GetAttribute<ParentAttribute>();
                        if (pattr != null)
                        {
                            if (!parent_children_map.ContainsKey(pattr.Type))
                                parent_children_map[pattr.Type] = new List<Type>();
                            parent_children_map[pattr.Type].Add(q.GetType());
                        }
                    }
                }
            }
        }

        public static Record GetRecord(IStore store, Record record, string path)
        {
            // A lone "/" climbs GetParentNode until it returns null and returns the last Record
            // seen, which is the starting record if it has no parent.
            if (path == "/")
            {
                var x = record as INavigable;
                var p = record;
                while (x != null)
                {
                    x = x.GetParentNode();
                    var m = x as Record;
                    if (m != null) p = m;
                }
                return p;
            }
            var paths = path.Split('/');
            var n = record;
            foreach (var token in paths)
            {
                // For "../pump", ".." moves to the parent and "pump" selects the child whose
                // RelativeId is "pump". An unmatched token sets n to null, and a type absent from
                // the map throws KeyNotFoundException.
                if (token.Equals("..")) n = n.GetParentNode() as Record;
                else
                {
                    Record p = null;
                    foreach (var type in parent_children_map[n.GetType()])
                    {
                        var o = store.GetSome<Record>(new ChildrenDescriptor {One = n, Two = (Record)Activator.CreateInstance(type)});
                        p = o.FirstOrDefault(r => (r as INavigable).RelativeId.Equals(token));
                        if (p != null) break;
                    }
                    n = p;
                }
            }
            return n;
        }
    }
}
