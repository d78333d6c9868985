/*
 * Contract that turns waveform records, float-and-orientation pairs, a line count, window type,
 * sub-units and an x-axis unit id into a list of samples.
 */
using System;
using System.Collections.Generic;

using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;

namespace Setpoint.Core.Service {
    public interface IFastFourier {
        IList<DataSample> Process (
            List<WaveformData> waveform,
            List<Tuple<float, OrientationDirection>> info,
            int lines,
            WindowingType windowingType,
            SubUnits subUnits,
            Guid xUnit
            );
    }
}
