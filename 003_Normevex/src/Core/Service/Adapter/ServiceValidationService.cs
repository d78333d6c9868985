/*
 * Runs validators over configuration records and reports progress to registered WCF callback
 * clients. Validate gathers the records of each supported type from the config store, and
 * ValidateSpecific picks validators by id. Both go through ValidateInner, which returns the summed
 * expected validation count at once and queues the actual run on the scheduler. The queued run
 * cancels any earlier run, gives the validators a fresh cancellation token and SetValidations as
 * their report callback, then signals completion. Client notifications are raised on background
 * tasks, so the calling thread does not wait for them.
 */
namespace Normevex.Core.Service.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Extensions;
    using Interfaces;
    using Normevex.Core.Domain.Service;
    using Normevex.Core.Model;
    using Normevex.Core.Threading;
    using Normevex.Core.Wcf;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class ServiceValidationService : IServiceValidationService
    {
        /// <summary>
        /// Used by Register. If it is null, Register adds nothing.
        /// </summary>
        private Func<IServiceValidationEvents> clientFactory;
        private ClientEventsCollection<IServiceValidationEvents> clientEventsCollection = new ClientEventsCollection<IServiceValidationEvents>();
        /// <summary>
        /// Token of the latest queued run. It is null until the first run starts, so
        /// CancelValidation called before then does nothing.
        /// </summary>
        private CancellationTokenSource cancelToken;
        /// <summary>
        /// Serializes Validate and ValidateSpecific while they count and queue work. The queued run
        /// itself executes outside this lock.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Runs the validation jobs that ValidateInner adds, each one under Guid.Empty.
        /// </summary>
        protected SchedulerService SchedulerService = new SchedulerService(null) { ScheduleType = ScheduleType.Single };

        public IList<IValidate> validators { get; set; }

        public IStore configStore { get; set; }

        public ServiceValidationService(Func<IServiceValidationEvents> clientFactory, IEnumerable<IValidate> validators, IStore store)
        {
            this.clientFactory = clientFactory;
            // Null validators are dropped here. Initialize later replaces the list without this
            // filtering.
            this.validators = validators.Where(v => v.IsNotNull()).ToList();
            this.configStore = store;
        }

        public void Initialize(IList<IValidate> validators, IStore store)
        {
            this.validators = validators;
            this.configStore = store;
        }

        protected void EndValidations()
        {
            // The completion notice is raised on a task, so the scheduled run is not held up by
            // slow clients.
            if (clientEventsCollection.Count() > 0)
            {
                Task.Factory.StartNew(() =>
                {
                    clientEventsCollection.RaiseEvent(c =>
                    {
                        c.ValidationCompleted();
                    });
                });
            }
        }

        protected void SetValidations(IList<ValidationStatus> validationList)
        {
            if (clientEventsCollection.Count() > 0)
            {
                Task.Factory.StartNew(() =>
                {
                    // Each status is logged, and then the same list object is sent to the clients.
                    foreach (var validationStatus in validationList)
                    {
                        Log.AtInfo("Validating: " + validationStatus.ComponentName + " Text: " + validationStatus.ValidationText + " Result: " + validationStatus.ValidationResult);
                    }

                    clientEventsCollection.RaiseEvent(c =>
                    {
                        c.ValidationChanged(validationList);
                    });
                });
            }
        }

        public void HeartBeat()
        {
        }

        public void Register()
        {
            if (clientFactory.IsNotNull())
            {
                clientEventsCollection.AddEvent(clientFactory.Invoke());
            }
        }

        public void CancelValidation()
        {
            // Cancels only when a run has started. The ValidationCanceled notice is also sent only
            // in that case, and on a background task.
            if (cancelToken.IsNotNull())
            {
                cancelToken.Cancel();

                if (clientEventsCollection.Count() > 0)
                {
                    Task.Factory.StartNew(() =>
                    {
                        clientEventsCollection.RaiseEvent(c =>
                        {
                            c.ValidationCanceled();
                        });
                    });
                }
            }
        }

        public int ValidateSpecific(IList<string> validatorIds, IList<Record> recordsToValidate)
        {
            var result = 0;
            lock (_lock)
            {
                // Ids that match no validator are ignored. For example, ids {"A"} against
                // validators A and B selects only A, and ids that match nothing give a count of 0.
                var validatorList = this.validators.Where(v => validatorIds.Contains(v.Id)).ToList();
                result = this.ValidateInner(validatorList, recordsToValidate);
            }

            return result;
        }

        public int Validate()
        {
            int result = 0;
            lock (_lock)
            {
                var allRecords = new List<Record>();

                // Without a store, no records are validated, the result stays 0, and clients
                // receive a single Fail status instead.
                if (configStore.IsNotNull())
                {
                    foreach (var recordType in configStore.SupportedRecordTypes)
                    {
                        allRecords.Append(configStore.All(recordType));
                    }

                    result = this.ValidateInner(validators, allRecords);
                }
                else
                {
                    this.SetValidations(
                        new List<ValidationStatus>
                        {
                            new ValidationStatus
                            {
                                Id = System.Guid.NewGuid(),
                                AssociatedRecordId = System.Guid.Empty,
                                ComponentName = "Validator",
                                ValidationText = "SERVICE CONFIG STORE NOT SET UP",
                                ValidationResult = ValidationResultType.Fail
                            }
                        });
                }
            }

            return result;
        }

        private int ValidateInner(IList<IValidate> validatorList, IList<Record> allRecords)
        {
            var result = 0;
            // The count is computed synchronously, before any validation runs. For example, two
            // validators reporting 3 and 5 make this return 8 while the run is still only queued.
            validatorList.Each(v => result += v.GetValidationCount(allRecords));

            SchedulerService.Add(System.Guid.Empty, () =>
            {
                // Cancels the previous run's token and notifies clients of the cancel before the
                // new token replaces it. On the first run the token is still null, so this step
                // does nothing.
                this.CancelValidation();
                cancelToken = new CancellationTokenSource();
                // Every selected validator receives the same record list, SetValidations for its
                // reports and the shared token.
                validatorList.RunForEach(
                    v =>
                    v.Validate(allRecords, SetValidations, cancelToken),
                    false);

                // Wait so gui can get results
                Thread.Sleep(1000);

                // Sent after the pause, so clients see completion after the results already
                // raised.
                this.EndValidations();
            });

            return result;
        }
    }
}
