namespace Normevex.Core.Model
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using Normevex.Core.Interfaces;

    #endregion Usings

    public partial class Record
    {
        #region Change forwarding

        /// <summary>
        /// When the source raises PropertyChanged for sourceProperty, this record raises it for
        /// targetProperty. Each call adds a forwarding; earlier ones stay.
        /// </summary>
        protected void RedirectNotification(INotifyPropertyChanged source, string sourceProperty, string targetProperty)
        {
            RedirectNotificationAction(source, sourceProperty, () => Notify(targetProperty));
        }

        /// <summary>
        /// When the source raises PropertyChanged for sourceProperty (or for all properties), the
        /// action runs. Each call adds a handler; earlier ones stay.
        /// </summary>
        protected void RedirectNotificationAction(INotifyPropertyChanged source, string sourceProperty, Action action)
        {
            if (source == null || action == null)
            {
                return;
            }

            source.PropertyChanged += (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == sourceProperty)
                {
                    action();
                }
            };
        }

        #endregion Change forwarding

        #region Sequences

        /// <summary>
        /// Sets the property of the record to one more than the largest value it holds on the other
        /// stored records of the record's type (1 when there are none).
        /// </summary>
        protected static void SetNextRecordValue(Record record, IStore store, PropertyInfo property)
        {
            var last = store.All(record).Where(r => r.Id != record.Id)
                .Select(r => Convert.ToInt64(property.GetValue(r, null))).DefaultIfEmpty(0).Max();
            property.SetValue(record, Convert.ChangeType(last + 1, property.PropertyType), null);
        }

        #endregion Sequences

        #region Ids

        /// <summary>
        /// Points the Guid properties of the records that hold an old Id of the map at its new Id;
        /// the records' own Ids are remapped as well only when includeIds is true.
        /// </summary>
        public static void ReassignRelatedIds(IEnumerable<Record> records, bool includeIds, IDictionary<Guid, Guid> map)
        {
            RemapIds(records, map, includeIds ? null : new List<string> { nameof(Id) });
        }

        #endregion Ids
    }
}
