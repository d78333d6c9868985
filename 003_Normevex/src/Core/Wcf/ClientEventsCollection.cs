/*
 * Holds a set of client callback targets and runs one action against each of them, dropping
 * targets whose channel has died. The list is guarded by syncRoot. RaiseEvent and
 * CleanUpFaultedProxies work on copies, so actions and removals run outside the lock. A target
 * leaves the list in several ways: its Faulted or Closed event fires, an action throws
 * ObjectDisposedException or CommunicationObjectAbortedException, an action fails while the target
 * is faulted, or AddEvent finds it faulted or closed when pruning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Normevex.Core.Extensions;

namespace Normevex.Core.Wcf
{
    public class ClientEventsCollection<T>
    {
        private readonly List<T> clientEvents = new List<T>();

        private readonly object syncRoot = new object();

        public void RaiseEvent(Action<T> action)
        {
            List<T> snapshot;
            lock (syncRoot)
            {
                // Actions run on the copy, so a slow callback does not block AddEvent, and
                // removals during the loop do not disturb enumeration.
                snapshot = new List<T>(clientEvents);
            }

            foreach (T clientEvent in snapshot)
            {
                try
                {
                    action(clientEvent);
                }
                catch (ObjectDisposedException ode)
                {
                    ode.Log("Communication disposed, removing");
                    RemoveClient(clientEvent);
                }
                catch (CommunicationObjectAbortedException coae)
                {
                    coae.Log("Communication object aborted, removing");
                    RemoveClient(clientEvent);
                }
                catch (Exception e)
                {
                    // After any other failure the target is kept unless its channel is now
                    // faulted.
                    e.Log("Failed To Update client");

                    if (clientEvent is ICommunicationObject comm && comm.State == CommunicationState.Faulted)
                    {
                        Log.AtWarning("Communication callback faulted, removing from list");
                        RemoveClient(clientEvent);
                    }
                }
            }
        }

        public bool Any()
        {
            lock (syncRoot)
            {
                return clientEvents.Any();
            }
        }

        public int Count()
        {
            lock (syncRoot)
            {
                return clientEvents.Count;
            }
        }

        public void AddEvent(T clientEvent)
        {
            // Subscribing lets a dead channel remove itself without waiting for a failed call.
            if (clientEvent is ICommunicationObject comm)
            {
                comm.Faulted += OnCommunicationObjectUnusable;
                comm.Closed += OnCommunicationObjectUnusable;
            }

            CleanUpFaultedProxies();

            lock (syncRoot)
            {
                // Duplicates are stored only once, using the type's default equality.
                if (clientEvents.Contains(clientEvent) == false)
                {
                    clientEvents.Add(clientEvent);
                }
            }
        }

        private void OnCommunicationObjectUnusable(object sender, EventArgs e)
        {
            T client;

            // A sender that is not a T is ignored.
            if (sender is T senderAsT)
            {
                client = senderAsT;
            }
            else
            {
                return;
            }

            RemoveClient(client);
        }

        private void RemoveClient(T client)
        {
            // Handlers are detached so the removed channel no longer calls back into this
            // collection. A faulted channel is aborted to free it.
            if (client is ICommunicationObject comm)
            {
                comm.Faulted -= OnCommunicationObjectUnusable;
                comm.Closed -= OnCommunicationObjectUnusable;

                if (comm.State == CommunicationState.Faulted)
                {
                    comm.Abort();
                }
            }

            SafeRemove(client);
        }

        private void SafeRemove(T client)
        {
            try
            {
                lock (syncRoot)
                {
                    // Removing a target that is already gone has no effect.
                    clientEvents.Remove(client);
                }
            }
            catch (Exception e)
            {
                string name = client == null ? "null" : client.GetType().Name;

                e.Log("Failed To Remove client (" + name + ")");
            }
        }

        private void CleanUpFaultedProxies()
        {
            List<ICommunicationObject> snapshot;
            lock (syncRoot)
            {
                snapshot = clientEvents.OfType<ICommunicationObject>().ToList();
            }

            foreach (ICommunicationObject co in snapshot)
            {
                CommunicationState state = co.State;

                if (state == CommunicationState.Faulted || state == CommunicationState.Closed)
                {
                    // Every entry came from the list, so the cast back to T holds.
                    RemoveClient((T)(object)co);
                }
            }
        }
    }
}
