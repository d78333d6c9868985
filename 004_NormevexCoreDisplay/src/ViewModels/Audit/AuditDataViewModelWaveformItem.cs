/*
 * View model over AuditDataWaveformItem records that computes a recommended waveform
 * percent-change threshold for each one. When the store pushes updates, OnUpdated calls the audit
 * service's FindTarget for each item and writes the result back onto the item. It uses the item's
 * sync interestingness values when there are any, and its async values otherwise. Separately, a
 * command binding registered in the constructor routes grid cell changes to OnSelectionChanged.
 * That method exposes the selected item's two value lists through the Current properties for
 * binding.
 */
namespace Normevex.CoreDisplay.ViewModels.Audit
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Threading;
    using Normevex.Core.Client;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class AuditDataViewModelWaveformItem : ViewModel<AuditDataWaveformItem>
    {
        /// <summary>
        /// Null is tolerated: OnUpdated then skips the threshold calculation entirely.
        /// </summary>
        private readonly IAuditService auditService;
        public AuditDataViewModelWaveformItem(IStore store, IAuditService auditService, string name)
            : base(name, store, false, null, r => true)
        {
            this.auditService = auditService;
            // The binding is registered through UI.Update, and every CurrentCellItemChanged
            // command reaches OnSelectionChanged, because ownerId is never checked.
            UI.Update(() => UI.AddApplicationCommandBinding(NormevexCommands.CurrentCellItemChanged, (ownerId, gridItem) => { OnSelectionChanged(gridItem); }), string.Empty);
        }

        private void OnSelectionChanged(object gridItem)
        {
            // Anything that is not an AuditDataWaveformItem, including null, is ignored, so the
            // Current lists keep showing the last selected item.
            var item = gridItem as AuditDataWaveformItem;
            if (item.IsNotNull())
            {
                this.CurrentSyncInterestingnessValues = item.SyncInterestingnessValues;
                this.CurrentAsyncInterestingnessValues = item.AsyncInterestingnessValues;
                // Both properties are notified by name because their auto-property setters raise
                // no change notification themselves.
                Notify("CurrentSyncInterestingnessValues");
                Notify("CurrentAsyncInterestingnessValues");
            }
        }

        protected override void OnUpdated(IEnumerable<Record> updates)
        {
            // This is a lazy filter, and it is only enumerated when auditService is non-null.
            var records = updates.Where(r => r is AuditDataWaveformItem);
            if (this.auditService.IsNotNull())
            {
                foreach (var record in records)
                {
                    var waveformItem = (AuditDataWaveformItem)record;
                    NotifyOnlyChange(waveformItem, () =>
                                                       {
                                                           // Sync values take priority, and async values are
                                                           // only examined when the sync list is empty. The
                                                           // last FindTarget argument tells which kind was
                                                           // passed: true for sync, false for async.
                                                           if (waveformItem.SyncInterestingnessValues.Count > 0)
                                                           {
                                                               var targetInfo = this.auditService.FindTarget(waveformItem.SyncInterestingnessValues, waveformItem.TargetWaveformPerHour, waveformItem.WaveformPercentChangeThreshold, true);
                                                               // When no target is found, the item's previous
                                                               // recommended threshold and TargetIndex are left
                                                               // unchanged.
                                                               if (targetInfo.TargetFound)
                                                               {
                                                                   // RecommendedSetting is narrowed to float to fit the
                                                                   // item's property.
                                                                   waveformItem.RecommendedWaveformPercentChangeThreshold = (float)targetInfo.RecommendedSetting;
                                                                   waveformItem.TargetIndex = targetInfo.SampleIndex;
                                                               }
                                                           }
                                                           else if (waveformItem.AsyncInterestingnessValues.Count > 0)
                                                           {
                                                               var targetInfo = this.auditService.FindTarget(waveformItem.AsyncInterestingnessValues, waveformItem.TargetWaveformPerHour, waveformItem.WaveformPercentChangeThreshold, false);
                                                               if (targetInfo.TargetFound)
                                                               {
                                                                   waveformItem.RecommendedWaveformPercentChangeThreshold = (float)targetInfo.RecommendedSetting;
                                                                   waveformItem.TargetIndex = targetInfo.SampleIndex;
                                                               }
                                                           }
                                                       });
                }
            }
        }

        /// <summary>
        /// Set only by OnSelectionChanged, so it stays null until a waveform item has been
        /// selected.
        /// </summary>
        public IList<Data> CurrentSyncInterestingnessValues { get; set; }


        public IList<Data> CurrentAsyncInterestingnessValues { get; set; }
    }
}
