/*
 * Keeps a ViewName on the records a ViewModel holds. After each add, update, initial load and
 * items-loaded notification, the base handling runs first. Then every current item of the four
 * listed record types gets this view's name. Items of other types are left unchanged.
 */
namespace Normevex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using Core.Extensions;
    using Core.Interfaces;
    using Core.Model;
    using Core.Domain;

    /// <summary>
    /// Facade decorator for View Selectable Databinding
    /// </summary>
    public class PropertyViewSelectable<T> : ViewModel<T>, IViewSelectable where T : Record
    {
        public string ViewName { get; set; }

        public PropertyViewSelectable(string nameId, IStore store, bool showBusyOnViewLoad, IValidationEngine engine = null, Func<T,bool> where = null) 
            : base(nameId, store, showBusyOnViewLoad, engine, where)
        {
            // The name defaults to nameId, and a later change to ViewName takes effect at the next
            // add, update or load.
            ViewName = nameId;
        }

        protected override void OnAdded(IEnumerable<Record> added)
        {
            base.OnAdded(added);
            AssignViewName();
        }

        protected override void OnUpdated(IEnumerable<Record> updates)
        {
            base.OnUpdated(updates);
            AssignViewName();
        }

        protected override void LoadData()
        {
            base.LoadData();
            AssignViewName();
        }

        protected override void OnItemsLoaded()
        {
            base.OnItemsLoaded();
            AssignViewName();
        }

        private void AssignViewName()
        {
            // Stamps every item in the view, not just the added or updated ones, and each item
            // matches at most one branch of the type chain.
            if (Items.Count > 0) Items.Each(rec =>
            {
                if(rec is RecipRecordView) (rec as RecipRecordView).ViewName = ViewName;
                else if (rec is RecipThrow) (rec as RecipThrow).ViewName = ViewName;
                else if (rec is HydroAsset) (rec as HydroAsset).ViewName = ViewName;
                else if (rec is HydroChannelRecordView) (rec as HydroChannelRecordView).ViewName = ViewName;
            });
        }
    }
}
