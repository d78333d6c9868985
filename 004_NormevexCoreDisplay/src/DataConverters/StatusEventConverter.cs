using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.CoreDisplay.Interfaces;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Colours samples by their channel status and data status, and can colour only the samples
    /// where the status changes.
    /// </summary>
    public class StatusEventConverter : IDataConverter
    {
        private const string DangerBrush = "DangerBrush";
        private const string AlertBrush = "AlertBrush";
        private const string ExceptionBrush = "ExceptionBrush";
        private readonly string _danger = "Danger".Translate();
        private readonly string _alert = "Alert".Translate();
        private readonly string _notOk = "Not OK".Translate();
        private readonly string _invalid = "Invalid".Translate();
        private readonly string _belowMinAmp = "BelowMinimumAmplitude".Translate();
        private readonly ActiveStatusType activeStatusType;
        private readonly bool colorOnChangeOnly;
        private readonly string validBrushName;

        public StatusEventConverter(ActiveStatusType statusType, bool colorOnChangeOnly = true, string validBrushName = "ValidBrush")
        {
            activeStatusType = statusType;
            this.colorOnChangeOnly = colorOnChangeOnly;
            this.validBrushName = validBrushName;
        }
        #region IDataConverter members

        public void Convert(IList<TimeSeriesData> timeSeriesData, Trace trace, Container container, IObjectIndexer config)
        {
            // lastStatus starts empty, so the first real sample is always coloured, unless its
            // status is also empty.
            string lastStatus = string.Empty;
            DataSample lastSample = null;
            var showDataAnnotations = GeneralPreference.GetGlobalPreference().ShowDataAnnotations;
            var relatedTimeSeriesData = DataConverterHelpers.GetRelationedSeries(trace, timeSeriesData).ToList();
            // When any related series carries an attribute, annotations are turned off and only
            // invalid values are carried forward.
            if (relatedTimeSeriesData.Any(tsd => tsd.Attribute.IsNotNullOrEmpty()))
                showDataAnnotations = false; // If one series has been calculated we expect the dev to handle the data status if needed
            foreach (var sample in trace.GetEffectiveSamples_Contiguous())
            {
                if (sample.IsNull())
                {
                    // A null entry breaks the run, so the next sample has no predecessor and its
                    // invalid value is not replaced.
                    lastSample = null;
                    continue;
                }

                // The status type must be set before ActiveStatus is read, because it decides
                // which status ActiveStatus reports.
                sample.ActiveStatusType = activeStatusType;
                var curStatus = sample.ActiveStatus;
                if (!sample.IsFabricated)
                {
                    if (lastStatus != curStatus || !colorOnChangeOnly)
                    {
                        if (showDataAnnotations)
                        {
                            sample.Size = 9;
                            SetChannelStatus(sample, lastSample);
                            SetDataStatus(sample);
                        }

                        SetInvalidData(sample, lastSample);
                        lastStatus = curStatus;
                    }
                }

                // Fabricated samples are skipped for colouring but still become the predecessor
                // whose value is carried forward.
                lastSample = sample;
            }
        }

        private void SetInvalidData(DataSample sample, DataSample lastSample)
        {
            if (lastSample.IsNotNull() && sample.IsNotNull())
            {
                if (sample.DataActiveStatus == _invalid)
                {
                    // An invalid sample takes the previous sample's value, so the curve holds
                    // level instead of dropping.
                    sample.Double = lastSample.Double;
                }
            }   
        }

        #endregion

        public void SetChannelStatus(DataSample sample, DataSample lastSample)
        {
            // Formatting color of dot(s)
            var statusState = sample.ActiveStatus;
            if (statusState == _danger)
                sample.DotColor = Brushes.Red;
            else if (statusState == _alert)
                sample.DotColor = Brushes.Yellow;
            else if (statusState == _notOk)
                sample.DotColor = Brushes.Blue;
            else if (statusState == _invalid)
                sample.DotColor = Brushes.Blue;
            else if (statusState == _belowMinAmp)
            {
                /*A sample may have a status of "Below Minimum Amplitude" (is the case for ala specific charts) but
                * still have a value. We want to see that value on the graph even though the sample is below minimum 
                * amplitude. However, if such a sample is invalid it will have a value of 0 but a status of "Below
                * Minimum Amplitude". For this sample we want to insert the last measured value (if it exists) and 
                * set the dot color to blue, indicating bad data.*/
                sample.DotColor = Brushes.Blue;
                // A below-minimum sample keeps its measured value; only an invalid one (value 0)
                // takes the previous value, and without a predecessor it plots at zero.
                if (sample.Double == 0 && lastSample.IsNotNull() && sample.IsNotNull())
                {
                    sample.Double = lastSample.Double;
                }
            }
            else
                sample.DotColor = Brushes.Green;
        }

        public void SetDataStatus(DataSample sample)
        {
            string brush;
            // Formatting color of dot(s)
            var statusState = sample.DataActiveStatus;
            // The comparisons are made against translated text, so they match only when the status
            // strings use the same translation.
            if (statusState == _danger)
                brush = DangerBrush;
            else if (statusState == _alert)
                brush = AlertBrush;
            else if (statusState == _notOk || statusState == _invalid || statusState == _belowMinAmp)
                brush = ExceptionBrush;
            else
                brush = validBrushName;
            // DataDotColor stores a resource name, not a brush; valid samples use the name given
            // to the constructor.
            sample.DataDotColor = brush;
        }
    }
}
