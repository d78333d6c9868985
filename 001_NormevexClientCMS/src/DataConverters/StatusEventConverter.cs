/*
 * Colors and sizes the samples of a status trace by channel and data status, and fills in values
 * for samples whose data is invalid or below minimum amplitude. Convert walks the trace's
 * effective samples in order, remembering the previous sample and the last status it handled. A
 * non-fabricated sample whose status differs from that last status, or every non-fabricated sample
 * when colorOnChangeOnly is false, goes through SetChannelStatus, SetDataStatus and
 * SetInvalidData. The size and both colors are set only when data annotations are shown.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Setpoint.Core;
using StringExtensions = Normevex.Core.Extensions.StringExtensions;

namespace Normevex.Client.CMS.DataConverters
{
    public class StatusEventConverter : IDataConverter
    {
        /// <summary>
        /// Assigned to every non-null sample before its ActiveStatus is read, so the status type
        /// chosen here decides which status each sample reports.
        /// </summary>
        private readonly ActiveStatusType activeStatusType;
        private readonly bool colorOnChangeOnly;
        public const string DefaultValidBrush = "ValidBrush";
        public const string DangerBrush = "DangerBrush";
        public const string AlertBrush = "AlertBrush";
        public const string ExceptionBrush = "ExceptionBrush";

        public StatusEventConverter(ActiveStatusType statusType, bool colorOnChangeOnly = true,
            string validBrushName = DefaultValidBrush)
        {
            this.activeStatusType = statusType;
            this.colorOnChangeOnly = colorOnChangeOnly;
            this.validBrushName = validBrushName;
        }

        public const int AnnotatedSampleSize = 9;

        /// <summary>
        /// Localized status texts, read once per instance, against which sample statuses are
        /// compared.
        /// </summary>
        private readonly string danger = Strings.Danger;
        private readonly string alert = Strings.Alert;
        private readonly string notOk = Strings.NotOk;
        private readonly string invalid = Strings.Invalid;
        readonly string belowMinAmp = Strings.BelowMinimumAmplitude;
        private readonly string validBrushName;

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container,
            IObjectIndexer config)
        {
            var series = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();

            if(!series.Any()) {
                return;
            }

            // Annotations follow the global preference but are turned off whenever any related
            // series carries a non-empty Attribute.
            var generalPreference = GeneralPreference.GetGlobalPreference().ShowDataAnnotations;

            if(series.Any(tsd => tsd.Attribute.IsNotNullOrEmpty()))
            {
                generalPreference = false;
            }

            // Starts empty, so the first non-fabricated sample is handled unless its own status is
            // also empty.
            var lastStatus = string.Empty;
            DataSample lastSample = null;
            foreach(var sample in trace.GetEffectiveSamples_Contiguous())
            {
                // Setting these statuses here since they're computed in the trace, and the location has moved
                // Won't matter because we'll query this element after this step
                if(sample != null)
                {
                    sample.ActiveStatusType = this.activeStatusType;
                    var active = sample.ActiveStatus;
                    if(!sample.IsFabricated)
                    {
                        // Example with colorOnChangeOnly set: statuses Alert, Alert, Danger cause
                        // only the first and third samples to be handled.
                        if(lastStatus != active || !this.colorOnChangeOnly)
                        {
                            if(generalPreference)
                            {
                                sample.Size = AnnotatedSampleSize;
                                SetChannelStatus(sample, lastSample);
                                SetDataStatus(sample);
    
                            }
                            // Runs whether or not annotations are shown, so invalid values are
                            // still replaced.
                            SetInvalidData(sample, lastSample);
                            lastStatus = active;
                        }
                    }
                }
                // Updated for every sample, including null and fabricated ones, so lastSample is
                // simply the preceding entry in the sequence.
                lastSample = sample;
            }
        }

        private void SetInvalidData(DataSample sample, DataSample lastSample)
        {
            if(lastSample != null && sample != null)
            {
                // An invalid reading takes the previous sample's value, so the line continues at
                // the last value.
                if(sample.DataActiveStatus == this.invalid)
                {
                    sample.Double = lastSample.Double;
                }
            }
        }

        public void SetChannelStatus(DataSample sample, DataSample lastSample)
        {
            var active = sample.ActiveStatus;

            // Danger is red, alert yellow, not-OK, invalid and below-minimum-amplitude blue, and
            // any other status green.
            if(active == this.danger)
            {
                sample.DotColor = System.Windows.Media.Brushes.Red;
            }
            else if(active == this.alert)
            {
                sample.DotColor = System.Windows.Media.Brushes.Yellow;
            }
            else if(active == this.notOk)
            {
                sample.DotColor = System.Windows.Media.Brushes.Blue;
            }
            else if(active == this.invalid)
            {
                sample.DotColor = System.Windows.Media.Brushes.Blue;
            }
            else if(active == belowMinAmp)
            {
                // make this a flatline for visualization
                sample.DotColor = System.Windows.Media.Brushes.Blue;
                // Zero is kept only when there is no previous sample; otherwise the previous value
                // is carried forward to draw a flat line.
                sample.Double = 0;
                
                if(lastSample != null && sample != null)
                {
                    sample.Double = lastSample.Double;
                }
            }
            else
            {
                sample.DotColor = System.Windows.Media.Brushes.Green;
            }
        }

        public void SetDataStatus(DataSample sample)
        {
            var active = sample.DataActiveStatus;
            string color;

            // Unlike SetChannelStatus this yields brush resource names, and the valid case uses
            // the name given to the constructor.
            if(active == this.danger)
            {
                color = StatusEventConverter.DangerBrush;
            }
            else if(active == this.alert)
            {
                color = StatusEventConverter.AlertBrush;
            }
            else if(active == this.notOk || active == this.invalid || active == belowMinAmp)
            {
                color = StatusEventConverter.ExceptionBrush;
            }
            else
            {
                color = this.validBrushName;
            }

            sample.DataDotColor = color;
        }
    }
}
