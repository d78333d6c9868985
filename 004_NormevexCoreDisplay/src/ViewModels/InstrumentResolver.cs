/*
 * Builds dotted instrument tags of the form rack.slot.channel.type.index from a measurement and
 * its channel and module, leaving a segment empty wherever a link is missing.
 */
using System;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using Setpoint.Core.Extensions;

namespace Normevex.CoreDisplay.ViewModels
{
    public class InstrumentResolver : ITagResolver
    {
        /// <summary>
        /// Walks the measurement, its parent and its grandparent. For example, rack R1, slot 3,
        /// channel 2, type Temp and index 0 give R1.3.2.Temp.0, while a record that is not a
        /// Measurement gives R1 followed by four dots.
        /// </summary>
        public string GetTag(string rackName, Record record)
        {
            Measurement measurement = record as Measurement;
            string slot = "";
            string chanNo = "";
            string measTypeName = "";
            string measurementIndex = "";

            if (measurement != null)
            {
                if (measurement.Parent != null)
                {
                    if (measurement.Parent.Parent != null)
                    {
                        slot = measurement.Parent.Parent.SlotNameOrSlotNumberUI();
                    }
                    chanNo = measurement.Parent.ChannelNumberUI.ToString();
                }

                MeasurementType measurementType = measurement.Meta as MeasurementType;
                if (measurementType != null)
                {
                    measTypeName = measurementType.Name;
                }
                measurementIndex = measurement.Index.ToString();

            }

            return rackName + "." + slot + "." + chanNo + "." + measTypeName + "." + measurementIndex;
        }
 
        /// <summary>
        /// Takes the parts as arguments and returns two tags: the first uses the module slot, and
        /// the second uses the module's MeasuringPointId when it is non-empty and the slot
        /// otherwise.
        /// </summary>
        public Tuple<string, string> GetTag(string rackName, Measurement meas, string measType, Channel chan, Module mod, string instrumentTagIndicator)
        {
            string tag = string.Empty;
            string slot = string.Empty;
            string instrumentDescription = string.Empty;
            string chanNo = string.Empty;
            string measurementIndex = string.Empty;

            if (meas != null)
            {
                if (chan != null)
                {
                    if (mod != null)
                    {
                        slot = mod.SlotNameOrSlotNumberUI();
                        instrumentDescription = mod.MeasuringPointId;
                    }
                    chanNo = chan.ChannelNumberUI.ToString();
                }
                measurementIndex = meas.Index.ToString();

            }
            
            tag = instrumentDescription != string.Empty ? instrumentDescription : slot;

            // The indicator is appended straight after the index with no separating dot, and
            // measType is used even when meas is null.
            string defaultResult = rackName + "." + slot + "." + chanNo + "." + measType + "." + measurementIndex + instrumentTagIndicator;
            string alternativeResult = rackName + "." + tag + "." + chanNo + "." + measType + "." + measurementIndex + instrumentTagIndicator;

            return Tuple.Create(defaultResult, alternativeResult);
        }
    }
}
