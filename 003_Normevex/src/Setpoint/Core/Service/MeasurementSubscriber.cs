/*
 * Pairs a measurement view with the measurements it depends on, caching each dependency's
 * transducer orientation and direction when the list is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;

namespace Setpoint.Core.Service {
    internal class MeasurementSubscriber {
        public MeasurementRecordView Measurement { get; set; }

        private List<Measurement> dependencies;
        public List<Measurement> Dependencies {
            get { return dependencies; }
            set {
                dependencies = value;
                // Rebuilt only on assignment, in dependency order, so in-place list edits leave
                // TransducerInfo stale; assigning null throws.
                TransducerInfo = dependencies.Select(d => Tuple.Create(d.Parent.Transducer.Orientation, (OrientationDirection)d.Parent.Transducer.Direction)).ToList();
            }
        }
        public List<Tuple<float, OrientationDirection>> TransducerInfo { get; private set; }

        public bool HasDependency(Guid id) {
            // Requires Dependencies to have been assigned first.
            return Dependencies.Any(m => m.Id == id);
        }
    }
}
