/*
 * Declares six conversions between NormevexValue lists and other shapes: waveforms in both
 * directions, records into values in a chosen DateTimeKind, and values out to event views and
 * reference records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Model;

using Normevex.Core.Client.Helpers;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Converts between waveforms, records and NormevexValue lists.
    /// </summary>
    public interface IDataTranslationHelper
    {
        IList<NormevexValue> WaveformToNormevexValues(WaveformData waveformData);
        IList<NormevexValue> WaveformToNormevexValuesRange(IList<WaveformData> waveformDataList);
        IList<NormevexValue> RecordToNormevexValuesRange(IList<Record> eventList, DateTimeKind timeKind);
        /// <summary>
        /// The Guid, data rate and synchronous flag are given once for the whole value list, not
        /// per value.
        /// </summary>
        IList<WaveformData> NormevexValuesToWaveforms(Guid id, float dataRate, bool isSynchronous, IList<NormevexValue> valueList);
        IList<EventView> NormevexValuesToMpsEvents(IList<NormevexValue> valueList);
        IList<Record> NormevexValuesToReferenceRecord(IList<NormevexValue> valueList);
    }
}
