/*
 * Contract that turns a list of waveform samples into one Data result.
 */
using System.Collections.Generic;

using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;

namespace Setpoint.Core.Service {
    public interface IDataBlock {
        Data Process ( IList<DataSample> waveform );
    }
}
