/*
 * Presents several surrogate protocols as one IProtocol and forwards each data call to whichever
 * member currently reports itself active. Activate picks a member by the file's extension and
 * hands it the file. Afterwards, ActiveProtocol is looked up again on every Set, Get, Cancel or
 * Device call, so switching members needs no extra state here. The NullProtocol built from the
 * device reports itself active unconditionally and answers with no-ops and empty streams, so it
 * can catch calls when no supplied member is active. Start, Stop and Dispose are passed to the
 * whole list in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.CommunicationDevice {
    public class AggregateSimulatorProtocol : IProtocol, IClientService {
        private readonly List<ISurrogateProtocol> protocols;

        public AggregateSimulatorProtocol(IEnumerable<ISurrogateProtocol> protocols, Device device) {
            PreconditionExtensions.Throws<ArgumentException>(protocols == null, "bad protocol input");

            // ToList builds the list once, so the lookups below search a fixed list. The
            // NullProtocol keeps this same device as its Device.
            this.protocols = protocols.ConcatUnlessNull<ISurrogateProtocol>(new NullProtocol(device)).ToList();
        }

        public bool Activate(string fileName)  {
            IProtocol activeProtocol;

            var fileInfo = new FileInfo(fileName);
            // The extension is lower-cased, so ".CMS" and ".cms" pick the same member. First
            // throws InvalidOperationException when the list holds no member of the required type,
            // and any other extension ends in NotSupportedException.
            switch (fileInfo.Extension.ToLower()) {
                case ".cms":
                    activeProtocol = protocols.OfType<PlaybackProtocol>().First();
                    break;
                case ".config":
                case ".set":
                    activeProtocol = protocols.OfType<SimulatorProtocol>().First();
                    break;
                default:
                    throw new NotSupportedException();
            }

            return activeProtocol.Activate(fileName);
        }

        public void Deactivate() {

            // Only the first active member is deactivated. When that member is the NullProtocol,
            // the call does nothing.
            var protocol = protocols.First(x => x.IsActive);
            protocol.Deactivate();
        }

        #region IProtocol implementation
	
        public bool IsActive {
            get {
                return true;
            }
        }

        public Device Device {
            get {
                return ActiveProtocol.Device;
            }
        }

        public void Set(Stream stream, Set message, Action<float> progress = null) {
            ActiveProtocol.Set(stream, message, progress);
        }

        public void Set(Resource resource) {
            ActiveProtocol.Set(resource);
        }

        public Stream Get(Resource resource) {
            return ActiveProtocol.Get(resource);
        }

        public Stream Get(Resource resource, List<Record> record, int slot = 0) {
            return ActiveProtocol.Get(resource, record, slot);
        }

        /// <summary>
        /// canIncrement is dropped, and the call goes through the three-argument overload to the
        /// active member.
        /// </summary>
        public Stream Get(Resource resource, List<Record> record, int slot, bool canIncrement) {
            return Get(resource, record, slot);
        }

        public void Cancel(Guid messageId) {
            ActiveProtocol.Cancel(messageId);
        }

        /// <summary>
        /// Transaction brackets are accepted but do nothing, and they are not forwarded to the
        /// members.
        /// </summary>
        public void BeginTransaction() {
        }

        public void EndTransaction() {
        }

        #endregion

        #region IRunnable implementation

        public void Dispose() {
            foreach (var surrogateProtocol in protocols) {
                surrogateProtocol.Dispose();
            }
        }

        public void Start() {
            foreach (var surrogateProtocol in protocols) {
                surrogateProtocol.Start();
            }
        }

        public void Stop() {
            foreach (var surrogateProtocol in protocols) {
                surrogateProtocol.Stop();
            }
        }

        #endregion

        /// <summary>
        /// The lookup runs on every access rather than being cached, so activating or deactivating
        /// a member takes effect on the next forwarded call. When several members are active, list
        /// order decides which one is used.
        /// </summary>
        private ISurrogateProtocol ActiveProtocol { get { return protocols.First(p => p.IsActive); } } 

        private class NullProtocol : ISurrogateProtocol
            {
                public NullProtocol(Device device)
                {
                       Device = device;
            }
            public void Dispose()
            {
            }

            public void Start()
            {
            }

            public void Stop()
            {
            }

            public bool IsActive
            {
                get { return true; }
            }

            public Device Device { get; private set; }

            public void Set(Stream stream, Set message, Action<float> progress = null) { }

            public void Set(Resource resource) { }

            /// <summary>
            /// Each Get returns a new empty MemoryStream rather than null.
            /// </summary>
            public Stream Get(Resource resource) { return new MemoryStream(); }

            public Stream Get(Resource resource, List<Record> record, int slot = 0) { return new MemoryStream(); }

            public Stream Get(Resource resource, List<Record> record, int slot, bool canIncrement)
            {
                return Get(resource, record, slot);
            }

            public void Cancel(Guid messageId) { }

            public void BeginTransaction() { }

            public void EndTransaction() { }

            public bool Activate(string fileName) { return true; }

            public void Deactivate() { }

            public int Speed { get; set; }
        }
    }
}
