using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;

namespace Normevex.Client.CMS.DataConverters
{
    public static class StateConverterHelpers
    {
        /// <summary>
        /// Keeps only State-type event records that belong to this trace: their asset path is one
        /// of its path segments, is empty, or equals the machine name. They are sorted by time so
        /// the forward scan in GetStateInformation works.
        /// </summary>
        public static IList<Normevex.Core.Domain.NormevexValue> GetOrderedTraceStates(Trace trace, IList<TimeSeriesData> eventSeries)
        {
            if (eventSeries.IsNullOrEmpty()) { return new List<Normevex.Core.Domain.NormevexValue>(); }
            var assets = trace.AssetPath.Split('\\');
            return eventSeries.Where(e => !(e.Points.IsNullOrEmpty()))
                              .SelectMany(e => e.Points)
                              .Where(ev => {
                                  if (ev.Description is CmsEventRecordView lEvent &&
                                  lEvent.Attributes.Any(att => att.Key == "EventType" && att.IntValue == (int)EventType.UserDefinedState) &&
                                  (assets.Contains(lEvent.AssetPath) || string.IsNullOrEmpty(lEvent.AssetPath) || trace.MachineName == lEvent.AssetPath))
                                  { return true; }
                                  return false;
                              }).OrderBy(mv => mv.TimeValue).ToList();
        }

        /// <summary>
        /// Runs on the UI thread because DataSample colours are bound to WPF brushes.
        /// </summary>
        public static void UpdateSamplesColor(IEnumerable<DataSample> samples, SolidColorBrush sampleColor)
        {
            UI.Update(() =>
            {
                var color = sampleColor.ToString();
                foreach (DataSample sample in samples.Where(s => s != null))
                {
                    sample.DotColor = sampleColor;
                    sample.DataDotColor = color;
                }
            });
        }

        public static void UpdateStateAndColor(IList<DataSample> samples, SolidColorBrush defaultColor, State state)
        {
            // The preference is read before marshalling so the lambda captures a fixed value.
            var stateBasedPreference = GeneralPreference.GetGlobalPreference().IsStateBased;

            UI.Update(() =>
            {
                SolidColorBrush sampleColor = defaultColor;
                if (stateBasedPreference && !state.HasNoColor)
                {
                    sampleColor = state.ColorBrush;
                }
                var color = sampleColor.ToString();
                foreach (DataSample sample in samples.Where(s => s != null))
                {
                    sample.State = state;
                    sample.DotColor = sampleColor;
                    sample.DataDotColor = color;
                }
            });
        }

        /// <summary>
        /// This method returns the state information for a User state.
        /// </summary>
        /// <param name="userState">Normevex value containing state information.</param>
        /// <param name="stateIndex">The 0-based index of the state event (-1 for the state before the trace begin)</param>
        /// <returns>Tuple D1 --> State object D2 --> Event Timestamp (State starts here)</returns>
        public static Tuple<State, DateTime> GetStateInformation(Normevex.Core.Domain.NormevexValue userState, int stateIndex = -1)
        {
            Tuple<State, DateTime> retVal = Tuple.Create(State.GetEmpty(stateIndex), DateTime.UtcNow);
            if (userState.Description is CmsEventRecordView lEvent)
            {
                var att = lEvent.Attributes.FirstOrDefault(a => a.Key == "EventColor");
                if (att != null)
                {
                    // EventColor is stored as a decimal string; a non-numeric value makes
                    // Convert.ToInt64 throw.
                    var color = Convert.ToInt64(att.StringValue);
                    retVal = Tuple.Create(new State(stateIndex, lEvent.Event.Name, color), userState.TimeValue);
                }
            }
            return retVal;
        }

        /// <summary>
        /// This method returns the state information for the state at the given timestamp.
        /// </summary>
        /// <param name="traceStates">The list of events that represent the states.</param>
        /// <param name="timestamp">The timestamp of the state we want to retrieve the information from.</param>
        /// <param name="lastUserStateIndex">The index of the last known state event (-1 if no known index yet)</param>
        /// <returns>Tuple D1 --> State object D2 --> Event Timestamp (State starts here)</returns>
        public static Tuple<State, DateTime> GetStateInformation(IList<Normevex.Core.Domain.NormevexValue> traceStates, DateTime timestamp, int lastUserStateIndex = -1)
        {
            Tuple<State, DateTime> retVal = Tuple.Create(State.GetEmpty(lastUserStateIndex), DateTime.UtcNow);

            int stateEventsIdx = lastUserStateIndex;
            // Moves forward from the last known index while the next event starts at or before the
            // timestamp. Example: events at 10:00 and 11:00 with a timestamp of 10:30 give index
            // 0.
            while ((stateEventsIdx + 1 < traceStates.Count) && traceStates[stateEventsIdx + 1].TimeValue.ToUniversalTime() <= timestamp.ToUniversalTime())
            {
                stateEventsIdx++;
            }
            // If the index did not move, the empty state for lastUserStateIndex is returned, so a
            // timestamp before the first event yields an empty state.
            if (stateEventsIdx != lastUserStateIndex && stateEventsIdx < traceStates.Count)
            {
                if (traceStates[stateEventsIdx].TimeValue.ToUniversalTime() <= timestamp.ToUniversalTime())
                {
                    retVal = GetStateInformation(traceStates[stateEventsIdx], stateEventsIdx);
                }
            }

            return retVal;
        }
    }
}
