/*
 * Flattens an EventView into a bag of plain values. Enum-typed fields become their names as
 * strings, and null or empty text becomes string.Empty. The constructor does all the copying; the
 * properties are auto-implemented and carry no serialization attributes, unlike the record
 * classes.
 */
using System;

using Normevex.Core.CommunicationDevice;
using Normevex.Core.Extensions;

namespace Normevex.Core.Domain.CMS
{
    public class EventViewCSV
    {
        public EventViewCSV(EventView record)
        {
            // With a null record nothing is copied, so the string properties stay null and the
            // DateTime properties stay at DateTime.MinValue.
            if (record.IsNotNull())
            {
                SequenceNumber = record.SequenceNumber;
                TimeStamp = record.TimeStamp;
                EventTypeId = record.EventTypeId;
                // Each text field ends up as either the record's value or string.Empty, never
                // null, when a record is given.
                AssetPath = record.AssetPath.IsNotNullOrEmpty() ? record.AssetPath : string.Empty;
                ChannelType = record.ChannelType.IsNotNullOrEmpty() ? record.ChannelType : string.Empty;
                // Enum.GetName returns null when the value matches no named member, so Severity,
                // EventDirection and EventType can still be null even when a record is present.
                Severity = Enum.GetName(typeof(EventSeverity), record.Severity);
                EventDirection = Enum.GetName(typeof(Direction), record.EventDirection);
                EventType = Enum.GetName(typeof(Resource), record.EventType);
                Acknowledged = record.Acknowledged;
                TruncatedPath = record.TruncatedPath.IsNotNullOrEmpty() ? record.TruncatedPath : string.Empty;
                Source = record.Source;
                TimeZoneId = record.TimeZoneId.IsNotNullOrEmpty() ? record.TimeZoneId : string.Empty;
                EndTimeStamp = record.EndTimeStamp;
            }
        }

        public uint SequenceNumber { get; set; }

        public DateTime TimeStamp { get; set; }

        public int EventTypeId { get; set; }

        public string AssetPath { get; set; }

        public string ChannelType { get; set; }

        public string Severity { get; set; }

        public string EventDirection { get; set; }

        public string EventType { get; set; }

        public bool Acknowledged { get; set; }

        public string TruncatedPath { get; set; }

        public Guid Source { get; set; }

        /// <summary>
        /// Slot and Channel are never assigned by the constructor and stay null unless set
        /// afterwards.
        /// </summary>
        public string Slot { get; set; }

        public string Channel { get; set; }

        public string TimeZoneId { get; set; }

        public DateTime EndTimeStamp { get; set; }
    }
}
