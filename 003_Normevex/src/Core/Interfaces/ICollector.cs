/*
 * Declares the collector contract that an IDeviceCollector holds in its Collectors list. It covers
 * the lifecycle calls, checking and applying a device configuration, and reading the clock. It
 * also declares event, time and status interfaces.
 */
using Normevex.Core.Client;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Domain.Service;
using Normevex.Core.Events;
using Normevex.Core.Model;
using Normevex.Core.Service;
using SetpointConnector.Data;
using System;
using System.Diagnostics;
using System.ServiceModel;
using Setpoint.Core.Service;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Interfaces
{
    public interface ICollector : IDisposable
    {
        string DisplayName { get; }
        string Id { get; }
        string Type { get; }
        IComponentStatus Status { get; }
        bool IsAdaptiveCompression {get;set;}

        /// <summary>
        /// IsSupported and Update both take an AdapterDeviceRecordView, and each reports its
        /// outcome as a bool.
        /// </summary>
        bool IsSupported(AdapterDeviceRecordView deviceConfig);
        bool IsInitialized();

        void Start();

        void Stop();
 
        void Configure();

        void Process();

        void ProcessData();

        bool Update(AdapterDeviceRecordView deviceConfig);

        void Reset();

        /// <summary>
        /// GetTime pairs with CanSetTime; no way to set the time is declared here.
        /// </summary>
        DateTime GetTime();
        bool CanSetTime();
    }

    public interface ICollectorEvents : IClientEvents
    {
        event Action<DateTime> ProcessedDataTimestampEvent;
        event Action HasConfiguredEvent;
        void ProcessedDataTimestamp(DateTime timestamp);
        void HasConfigured();
    }

    public interface IDataTime
    {
        bool HasTime();
        DateTime GetTime();
        void SetLatestTime(DateTime timestamp);
    }

    /// <summary>
    /// ICollector.Status returns this type, and GetStatus yields a RackComponentStatus.
    /// </summary>
    public interface IComponentStatus
    {
        RackComponentStatus GetStatus();
    }
}
