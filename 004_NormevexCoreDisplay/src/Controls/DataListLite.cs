/*
 * Models one plotted data series: a timestamped list of samples, each pairing a frequency with a
 * value, along with speed, identity, color and state, plus a second list marking which samples are
 * phase triggers. Samples are built from raw floats or copied from a domain sample.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls
{
    public class DataListLite
    {
        public DataListLite()
        {
            Samples = new List<DataSampleLite>();
            PhaseTriggers = new List<DataSampleLite>();
        }

        public DateTime DateTime { get; set; }

        public double Speed { get; set; }

        public List<DataSampleLite> Samples { get; set; }

        public List<DataSampleLite> PhaseTriggers { get; set; }

        public Guid Id { get; set; }

        public string nameId { get; set; }

        public Color Color { get;set;}

        public string ColorCode { get; set; }

        public string State { get; set; }

        /// <summary>
        /// Matches by reference, since the sample class doesn't override Equals, so only an
        /// instance that was itself added to PhaseTriggers counts.
        /// </summary>
        public bool IsPhaseTrigger(DataSampleLite sample)
        {
            return PhaseTriggers.Contains(sample);
        }
    }

    public class DataSampleLite
    {
        public DataSampleLite(float xValue, float yValue)
        {
            this.Frequency = xValue;
            this.Double = yValue;
        }

        public DataSampleLite(DataSample sample)
        {
            Double = sample.Double;
            Frequency = (float) sample.Frequency;
        }

        public double Double { get; set; }

        public float Frequency { get; set; }
    }
}
