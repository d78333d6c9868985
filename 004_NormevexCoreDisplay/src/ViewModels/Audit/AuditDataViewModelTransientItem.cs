/*
 * Lists transient audit items and recomputes their transient counts when they are updated. The
 * injected transient detection service holds its own settings. For each updated item, OnUpdated
 * saves six of those settings, applies the item's own values, runs detection on the item's speed
 * values, stores the count and restores the saved settings. The constructor binds the
 * CurrentCellItemChanged command, so selecting a transient item in a grid exposes its speed values
 * through CurrentSpeedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.ViewModels.Audit
{
    public class AuditDataViewModelTransientItem : ViewModel<AuditDataTransientItem>
    {
        ITransientDetection transientService;

        public AuditDataViewModelTransientItem(IStore store, ITransientDetection transientService, string name)
            : base(name, store, false, null, r => true)
        {
            this.transientService = transientService;
            // The binding is made inside UI.Update, and the handler ignores ownerId, so a
            // current-cell change from any owner reaches OnSelectionChanged.
            UI.Update(() =>
            {
                UI.AddApplicationCommandBinding(
                    NormevexCommands.CurrentCellItemChanged,
                    delegate(Guid ownerId, object gridItem)
                    {
                        OnSelectionChanged(gridItem);
                    });
            });
        }

        protected override void OnUpdated(IEnumerable<Record> updates)
        {
            // Updates of other record types are skipped, and this filter is what lets the typed
            // foreach cast below succeed.
            var transientItems = updates.Where(r => r is AuditDataTransientItem);

            // recalculate transient counts.
            foreach (AuditDataTransientItem transientItem in transientItems)
            {
                // The service instance is shared, so the swap here and the restore below must stay
                // paired. Otherwise later detections would run with this item's settings.
                NotifyOnlyChange(transientItem, delegate
                                                    {
                                                        // swap transient detection service settings for this item
                                                        var transientWindowInSeconds = transientService.TransientWindowInSeconds;
                                                        var transientDetectionSpeedSlow = transientService.TransientDetectionSpeedSlow;
                                                        var transientDetectionSpeedSlowLimit = transientService.TransientDetectionSpeedSlowLimit;
                                                        var transientDetectionSpeedMediumPercent = transientService.TransientDetectionSpeedMediumPercent;
                                                        var transientDetectionSpeedMediumLimit = transientService.TransientDetectionSpeedMediumLimit;
                                                        var transientDetectionSpeedFastPercent = transientService.TransientDetectionSpeedFastPercent;
                                                        transientService.TransientWindowInSeconds = transientItem.TransientWindowInSeconds;
                                                        transientService.TransientDetectionSpeedSlow = transientItem.TransientDetectionSpeedSlow;
                                                        transientService.TransientDetectionSpeedSlowLimit = transientItem.TransientDetectionSpeedSlowLimit;
                                                        transientService.TransientDetectionSpeedMediumPercent = transientItem.TransientDetectionSpeedMediumPercent;
                                                        transientService.TransientDetectionSpeedMediumLimit = transientItem.TransientDetectionSpeedMediumLimit;
                                                        transientService.TransientDetectionSpeedFastPercent = transientItem.TransientDetectionSpeedFastPercent;

                                                        // get results with new setting
                                                        var speedVals = new List<NormevexValue>();
                                                        foreach (Data d in transientItem.SpeedValues)
                                                        {
                                                            // Each Data point is copied into a NormevexValue
                                                            // with the same timestamp, value and status, which
                                                            // is the input type GetTransientRanges takes.
                                                            speedVals.Add(new NormevexValue(d.TimeStamp, d.Value, d.Status));
                                                        }
                                                        // Only ranges whose first flag is true are counted.
                                                        // For example, three ranges flagged true, false and
                                                        // true give a TransientCount of 2.
                                                        IList<System.Tuple<bool, DateTime, DateTime>> tranRanges = transientService.GetTransientRanges(speedVals, 0);
                                                        transientItem.TransientCount = tranRanges.Count(tr => tr.Item1);

                                                        // restore settings
                                                        transientService.TransientWindowInSeconds = transientWindowInSeconds;
                                                        transientService.TransientDetectionSpeedSlow = transientDetectionSpeedSlow;
                                                        transientService.TransientDetectionSpeedSlowLimit = transientDetectionSpeedSlowLimit;
                                                        transientService.TransientDetectionSpeedMediumPercent = transientDetectionSpeedMediumPercent;
                                                        transientService.TransientDetectionSpeedMediumLimit = transientDetectionSpeedMediumLimit;
                                                        transientService.TransientDetectionSpeedFastPercent = transientDetectionSpeedFastPercent;

                                                    });
            }
        }

        /// <summary>
        /// An item of any other type, or null, leaves CurrentSpeedData unchanged.
        /// </summary>
        private void OnSelectionChanged(object gridItem)
        {
            AuditDataTransientItem transientItem = gridItem as AuditDataTransientItem;
            if (transientItem.IsNotNull())
            {
                CurrentSpeedData = transientItem.SpeedValues;
                // CurrentSpeedData is an auto-property that raises no notification itself, so the
                // change is announced here for bindings.
                Notify(nameof(CurrentSpeedData));
            }
        }

        public IList<Data> CurrentSpeedData { get; set; }
    }
}
