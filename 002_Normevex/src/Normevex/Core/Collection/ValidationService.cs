namespace Normevex.Core.Collection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    /// <summary>
    /// Validates the records of one store in the background: each record's advisories are kept by
    /// record Id, and Changes reports the Ids whose advisories differ from the last run.
    /// </summary>
    public class ValidationService : IValidationEngine, IClientService
    {
        private readonly IStore store;
        private readonly ValidationIn where;
        private readonly object _lock = new object();
        private readonly Dictionary<Guid, Record> records = new Dictionary<Guid, Record>();
        private readonly Dictionary<Guid, List<Advisory>> errors = new Dictionary<Guid, List<Advisory>>();
        private readonly Dictionary<Guid, List<Advisory>> crossCheckErrors = new Dictionary<Guid, List<Advisory>>();
        private readonly ManualResetEvent idle = new ManualResetEvent(true);
        private int validationReferenceCounter;
        private bool subscribed;
        private bool pasting;

        public event Action<IEnumerable<Guid>> Changes;

        public ValidationService(IStore store, ValidationIn where)
        {
            this.store = store;
            this.where = where;
        }

        /// <summary>
        /// The number of validations still queued.
        /// </summary>
        public int ValidationReferenceCounter
        {
            get { return this.validationReferenceCounter; }
        }

        public void Start()
        {
            this.SubscribeForChanges();
        }

        public void Validate(Record record)
        {
            this.Validate(new[] { record });
        }

        public void Validate(IEnumerable<Record> records)
        {
            var list = records.Where(r => r != null).ToList();
            if (list.Count == 0)
            {
                return;
            }

            if (Interlocked.Increment(ref this.validationReferenceCounter) == 1)
            {
                this.idle.Reset();
            }

            Task.Factory.StartNew(() =>
            {
                try
                {
                    var changed = new List<Guid>();
                    lock (this._lock)
                    {
                        foreach (var record in list)
                        {
                            this.records[record.Id] = record;
                            if (SetErrors(this.errors, record.Id, record.GetAdvisories().ToList()))
                            {
                                changed.Add(record.Id);
                            }
                        }
                    }

                    this.RaiseChanges(changed);
                }
                catch (Exception e)
                {
                    Log.AtError("ValidationService::Validate " + e.Message);
                }
                finally
                {
                    this.EndValidation();
                }
            });
        }

        /// <summary>
        /// Runs the consolidated validations, those that look across records, on every record
        /// validated so far.
        /// </summary>
        public void ValidateCrossChecks()
        {
            var changed = new List<Guid>();
            lock (this._lock)
            {
                foreach (var record in this.records.Values)
                {
                    var advisories = record.GetConsolidatedValidations().Select(v => v(this.store)).Where(a => a != null).ToList();
                    if (SetErrors(this.crossCheckErrors, record.Id, advisories))
                    {
                        changed.Add(record.Id);
                    }
                }
            }

            this.RaiseChanges(changed);
        }

        public void ClearPendingValidations()
        {
            lock (this._lock)
            {
                var ids = this.errors.Keys.Union(this.crossCheckErrors.Keys).ToList();
                this.records.Clear();
                this.errors.Clear();
                this.crossCheckErrors.Clear();
                this.RaiseChanges(ids);
            }
        }

        public void WaitBusy()
        {
            this.idle.WaitOne();
        }

        public IEnumerable<Advisory> GetAllErrors()
        {
            lock (this._lock)
            {
                return this.errors.Values.Concat(this.crossCheckErrors.Values).SelectMany(a => a).ToList();
            }
        }

        public void SubscribeForChanges()
        {
            if (!this.subscribed && this.store != null)
            {
                this.store.Added += this.OnRecordsChanged;
                this.store.Updated += this.OnRecordsChanged;
                this.store.Deleted += this.OnRecordsDeleted;
                this.subscribed = true;
            }
        }

        public void UnsubscribeForChanges()
        {
            if (this.subscribed)
            {
                this.store.Added -= this.OnRecordsChanged;
                this.store.Updated -= this.OnRecordsChanged;
                this.store.Deleted -= this.OnRecordsDeleted;
                this.subscribed = false;
            }
        }

        /// <summary>
        /// While a paste is applied, store changes are not validated one by one; PasteCompleted
        /// validates the cross checks once at the end.
        /// </summary>
        public void OnPasteApplied()
        {
            this.pasting = true;
        }

        public void PasteCompleted()
        {
            this.pasting = false;
            this.WaitBusy();
            this.ValidateCrossChecks();
        }

        private void OnRecordsChanged(IEnumerable<Record> changed)
        {
            if (!this.pasting)
            {
                this.Validate(changed);
            }
        }

        private void OnRecordsDeleted(IEnumerable<Record> deleted)
        {
            var ids = new List<Guid>();
            lock (this._lock)
            {
                foreach (var record in deleted)
                {
                    this.records.Remove(record.Id);
                    if (this.errors.Remove(record.Id) | this.crossCheckErrors.Remove(record.Id))
                    {
                        ids.Add(record.Id);
                    }
                }
            }

            this.RaiseChanges(ids);
        }

        private void EndValidation()
        {
            if (Interlocked.Decrement(ref this.validationReferenceCounter) == 0)
            {
                this.idle.Set();
            }
        }

        private void RaiseChanges(IList<Guid> ids)
        {
            var changes = this.Changes;
            if (ids.Count > 0 && changes != null)
            {
                changes(ids);
            }
        }

        /// <summary>
        /// Stores the record's advisories and tells whether they differ from those kept before.
        /// </summary>
        private static bool SetErrors(Dictionary<Guid, List<Advisory>> map, Guid id, List<Advisory> advisories)
        {
            List<Advisory> old;
            map.TryGetValue(id, out old);
            var oldMessages = old == null ? new List<string>() : old.Select(a => a.Property + a.Message).ToList();
            var newMessages = advisories.Select(a => a.Property + a.Message).ToList();

            if (advisories.Count == 0)
            {
                map.Remove(id);
            }
            else
            {
                map[id] = advisories;
            }

            return !oldMessages.SequenceEqual(newMessages);
        }
    }
}
