/*
 * Holds one series of samples and phase-trigger samples with its timestamp, speed, id, display
 * color and state. DataSampleLite keeps only a sample's Double value and its Frequency narrowed to
 * float.
 */
using System;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;
using System.Collections.Generic;

namespace Normevex.Client.CMS.Controls
{
    public class DataListLite
    {
        public DataListLite()
        {
            // Both lists start empty, so samples can be added without a null check, though the
            // setters can still replace them.
            Samples = new List<DataSampleLite>();
            PhaseTriggers = new List<DataSampleLite>();
        }

        public DateTime DateTime { get; set; }

        public double Speed { get; set; }

        public List<DataSampleLite> Samples { get; set; }

        public List<DataSampleLite> PhaseTriggers { get; set; }

        public Guid Id { get; set; }

        public Color Color { get; set; }

        public string ColorCode { get; set; }

        public State State { get; set; }
    }

    public readonly struct DataSampleLite
    {
        public DataSampleLite(DataSample sample)
        {
            Double = sample.Double;
            // The cast to float keeps only float precision of the frequency.
            Frequency = (float) sample.Frequency;
        }

        public double Double { get; }


        public float Frequency { get; }
    }
}
