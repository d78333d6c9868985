/*
 * Builds dot-separated tag strings of the form rack.slot.channel.type.index for measurements. The
 * first GetTag walks a record's own parent chain to find the channel and the slot. The second
 * takes the measurement, channel and module as separate arguments and returns two variants of the
 * tag. Any part that can't be found is left empty, so every dot stays in place and each position
 * keeps its meaning.
 */
namespace Normevex.Core.Client
{
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Core.Interfaces;
    using Normevex.Core.Model;

    public class InstrumentResolver : ITagResolver
    {
        public string GetTag(string rackName, Record record)
        {
            // A record that isn't a Measurement yields only the rack name and four dots, e.g.
            // "R1....".
            var measurement = record as Measurement;
            string slotNumberUI = string.Empty;
            string channelNumberUI = string.Empty;
            string measurementType = string.Empty;
            string measurementIndex = string.Empty;

            if (measurement != null)
            {
                if (measurement.Parent != null)
                {
                    // Slot comes from the grandparent and channel from the parent; with no
                    // grandparent, channel 2, type "Acc" and index 0 give "R1..2.Acc.0".
                    if (measurement.Parent.Parent != null)
                    {
                        slotNumberUI = measurement.Parent.Parent.SlotNumberUI.ToString();
                    }

                    channelNumberUI = measurement.Parent.ChannelNumberUI.ToString();
                }

                // Type is filled only when Meta is a MeasurementType; any other Meta leaves it
                // empty.
                if (measurement.Meta is MeasurementType)
                {
                    measurementType = (measurement.Meta as MeasurementType).Name;
                }

                measurementIndex = measurement.Index.ToString();
            }

            // Example: rack "R1", slot 3, channel 2, type "Acc" and index 0 give "R1.3.2.Acc.0".
            return rackName + "." + slotNumberUI + "." + channelNumberUI + "." + measurementType + "." + measurementIndex;
        }

        /// <summary>
        /// Same pattern, but the caller supplies channel, module and type, and the indicator is
        /// added directly after the index with no dot; a null measurement leaves slot, channel and
        /// index empty. The second string puts the module's measuring point in place of the slot.
        /// </summary>
        public System.Tuple<string, string> GetTag(string rackName, Measurement meas, string measType, Channel chan, Module mod, string instrumentTagIndicator )
        {
            string slotNumberUI = string.Empty;
            string instrumentDescription = string.Empty;
            string channelNumberUI = string.Empty;
            string measurementIndex = string.Empty;

            if (meas.IsNotNull())
            {
                // The module is read only when the channel is present, so a module passed without
                // a channel leaves both the slot and the measuring point empty.
                if (chan.IsNotNull())
                {
                    if (mod.IsNotNull())
                    {
                        slotNumberUI = mod.SlotNumberUI.ToString();
                        instrumentDescription = mod.MeasuringPointId;
                    }

                    channelNumberUI = chan.ChannelNumberUI.ToString();
                }

                measurementIndex = meas.Index.ToString();
            }

            // Example: rack "R1", slot 4, measuring point "MP7", channel 1, type "Vel", index 2
            // and indicator "_I" give "R1.4.1.Vel.2_I" and "R1.MP7.1.Vel.2_I"; with an empty
            // measuring point both strings are equal.
            string tag = string.IsNullOrEmpty(instrumentDescription) ? slotNumberUI : instrumentDescription;
            return System.Tuple.Create(
                rackName + "." + slotNumberUI + "." + channelNumberUI + "." + measType + "." + measurementIndex + instrumentTagIndicator,
                rackName + "." + tag + "." + channelNumberUI + "." + measType + "." + measurementIndex + instrumentTagIndicator);
        }
    }
}
