/*
 * Receives stream-based rack service callbacks and relays them to local subscribers through
 * events. The record callbacks copy the incoming stream first, then raise the matching event on a
 * pool thread, so the callback returns without waiting for handlers. NewConfiguration instead
 * raises its event on the calling thread. Handler exceptions are logged and handed to Fault.
 * RegisterEvents keeps a flag so that a run of failed registrations rethrows only the first
 * communication or socket failure.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Normevex.Core.Collection
{
    /// <summary>
    /// ConcurrencyMode.Multiple lets the service deliver callbacks concurrently, so handlers of
    /// different events may run at the same time.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode=ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults=true)]
    public class SetpointRackEvents : ISetpointRackEvents, IClientEvents
    {
        /// <summary>
        /// Set by a communication or socket failure in RegisterEvents and cleared by the next
        /// successful Register call.
        /// </summary>
        private bool lastRegistrationFailed;

        public event Action NewConfigurationEvent;
        public event Action<Stream> AddedRecordsEvent;
        public event Action<Stream> UpdatedRecordsEvent;
        public event Action<Stream> DeletedRecordsEvent;
        public event Action<Stream> EventsAddedEvent;

        public void NewConfiguration()
        {
            try
            {
                NewConfigurationEvent?.Invoke();
            }
            catch (Exception ex)
            {
                // The log text puts the file name before the handler name. The exception then goes
                // to Fault with InvalidOperationException as its second type argument.
                ex.Log("New Configuration Handler".AppendBefore("SetpointRackEvents.cs "));
                ex.Fault<Exception, InvalidOperationException>();
            }
        }

        public void AddedRecords(Stream records)
        {
            // Handlers run on a pool thread, so the callback returns before they finish; the
            // handlers therefore read a copy taken while the call is still open.
            var copy = records.ToMemoryStream();
            // The event field is read inside the task, so a handler subscribed after the callback
            // returns but before the task runs still receives this payload.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    AddedRecordsEvent?.Invoke(copy);
                }
                catch (Exception ex)
                {
                    ex.Log("Added Records Handler".AppendBefore("SetpointRackEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        public void UpdatedRecords(Stream records)
        {
            var copy = records.ToMemoryStream();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    UpdatedRecordsEvent?.Invoke(copy);
                }
                catch (Exception ex)
                {
                    ex.Log("Updated Records Handler".AppendBefore("SetpointRackEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        public void DeletedRecords(Stream records)
        {
            var copy = records.ToMemoryStream();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    DeletedRecordsEvent?.Invoke(copy);
                }
                catch (Exception ex)
                {
                    ex.Log("Deleted Records Handler".AppendBefore("SetpointRackEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        public void EventsAdded(Stream records)
        {
            // Copies by hand and rewinds to zero so the handler reads from the start; a 10-byte
            // payload gives a 10-byte copy at Position 0.
            var copy = new MemoryStream();
            records.CopyTo(copy);
            copy.Position = 0;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    EventsAddedEvent?.Invoke(copy);
                }
                catch (Exception ex)
                {
                    ex.Log("Events Added Handler".AppendBefore("SetpointRackEvents.cs "));
                    ex.Fault<Exception, InvalidOperationException>();
                }
            });
        }

        public void RegisterEvents(IService repository)
        {
            try
            {
                repository.Register();
                lastRegistrationFailed = false;
            }
            catch (Exception e) when (e is CommunicationException || e is SocketException)
            {
                // Three failures in a row throw only on the first; the second and third are
                // swallowed. A success resets the flag, so the next failure throws again.
                if (!lastRegistrationFailed)
                {
                    lastRegistrationFailed = true;
                    throw;
                }
            }
        }

        /// <summary>
        /// Every call throws, so any caller of HeartBeat on this client must handle
        /// NotSupportedException.
        /// </summary>
        public void HeartBeat()
        {
            throw new NotSupportedException();
        }
    }
}
