/*
 * Builds a text report of failed manufacturing tests by reading each record's unsigned integer
 * properties as outcomes. Channel records list every outcome other than NoError, module records
 * list only Fail, and other records are skipped. With no failures the result is an empty string.
 */
namespace Normevex.Core.Client
{
	using System.Collections.Generic;

	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;

	public class ManufacturingHelper
	{
		public enum AutomatedTestResultChannel : int
		{
			NoError,
			DClevelIsOut,
			ACNoiselevelTooHigh,
			BothDCAndACErrors
		}

		public enum AutomatedTestResultRack : int
		{
			Pass, Fail
		}

		public static string Parse(IEnumerable<Record> records)
		{
			var ret = string.Empty;

			foreach(var item in records)
			{
				var d = item.GetPropertiesOfType<uint>();

				if(item is ISlotChannel)
				{
					foreach(var key in d.Keys)
					{
						// The uint maps onto the enum by value, so 0 is NoError and 3 is
						// BothDCAndACErrors.
						var val = (AutomatedTestResultChannel)d[key];
						if(val != AutomatedTestResultChannel.NoError)
						{
							// Shows the slot then the channel, with the slot offset by two and the
							// channel by one, so slot 0, channel 0 prints as "2/1".
							ret += string.Format("\n    {1}/{0}, {2} : {3}                                                                                                                               ", (item as ISlotChannel).ChannelNumber + 1,(item as ISlotChannel).SlotNumber + 2, key.Translate(), val.Name().Translate());
						}
					}
				}
				else if(item is ModuleMfgTestResults)
				{
					foreach(var key in d.Keys)
					{
						var val = (AutomatedTestResultRack)d[key];
						if(val == AutomatedTestResultRack.Fail)
						{
							ret += string.Format("\n{0}, {1} : {2}", (item as ModuleMfgTestResults).SlotNumber + 2, key.Translate(), val.Name().Translate());
						}
					}
				}
			}

			return ret;
		}
	}
}
