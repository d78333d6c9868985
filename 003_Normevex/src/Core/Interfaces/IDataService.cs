/*
 * Declares a data hub: Subscribe takes a callback and a Guid and returns IEnumerable<Data>, and
 * stream variants serve fast-trend and waveform subscribers. Each has a matching Unsubscribe,
 * while Set, SetOnce and Snapshot write or read data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.DataRecords;

namespace Normevex.Core.Interfaces
{

    public interface IDataService
    {
        IEnumerable<Data> Subscribe(Action<IEnumerable<Data>> subscriber, Guid id);

        Stream SubscribeForFastTrendStream(Action<Stream> subscriber);
        Stream SubscribeForWaveformStream(Action<Stream> subscriber);
    void Unsubscribe(Action<IEnumerable<Data>> subscriber);
        void UnsubscribeForFastTrendStream(Action<Stream> subscriber);
        void UnsubscribeForWaveformStream(Action<Stream> subscriber);
        void Start();
        void Set(IEnumerable<Data> data);
        void SetOnce(IEnumerable<Data> data);
        IEnumerable<Data> Snapshot();
    }
}
