/*
 * Gives XAML a list of every concrete Record subclass type in Record's assembly, sorted by type
 * name. The static All property builds one instance of each subclass on first read and caches it;
 * each constructor then maps those cached instances to their types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Model;

namespace Normevex.Core.Client.Helpers
{
    public class AllRecords : MarkupExtension
    {
        private readonly List<Type> records = new List<Type>();

        public AllRecords()
        {
            All.Each(r => records.Add(r.GetType()));

            // OrderBy is stable, so types with the same short name keep their assembly order.
            records = records.OrderBy(r => r.Name).ToList();
        }

        public override Object ProvideValue(IServiceProvider serviceProvider)
        {
            return records;
        }

        /// <summary>
        /// Filled on the first read of All and never rebuilt afterwards.
        /// </summary>
        private static List<Record> allRecordTypes;

        public static List<Record> All
        {
            get
            {
                if (allRecordTypes.IsNull())
                {
                    allRecordTypes = new List<Record>();
                    // Every subclass of Record is instantiated, so each needs a public
                    // parameterless constructor; an open generic one (Selectable<T>) names no type
                    // to create and is skipped.
                    foreach (Type t in Assembly.GetAssembly(typeof(Record)).GetTypes())
                    {
                        if (t.IsSubclassOf(typeof(Record)) && !t.ContainsGenericParameters)
                            allRecordTypes.Add((Record)Activator.CreateInstance(t));
                    }
                }

                return allRecordTypes;
            }
        }
    }
}
