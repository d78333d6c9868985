namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using System;
	using System.Linq;
	
	/// <summary>
	/// Validation class for the set point method
	/// </summary>
	public class SetPointMethodValidationFS : BaseValidationFS
	{
		public const string SetPointMethodValidation = "SetPointMethodValidation";
		public const string SetPointMethodNotAllowedOnFS = "SetPointMethodNotAllowedOnFS";

		private SetPoint setPoint;
		/// <summary>
		/// Read through a delegate so the check sees the Enabled value in effect when it runs.
		/// </summary>
		private Func<bool> isUnderEnabled; //Function passed in to get the current value of the Enabled field.

		public SetPointMethodValidationFS(SetPoint sp, Func<bool> enabled_func)
		{
			setPoint = sp;
			isUnderEnabled = enabled_func;
		}

		/// <summary>
		/// Checks to see if the set point can not be changed because of a measurement option such as Over V, Over C
		/// </summary>
		/// <param name="store"></param>
		/// <returns></returns>
		public Advisory CheckSetPointMethod(IStore store)
		{
			string message = string.Empty;
			var enabled = isUnderEnabled();   //Just in case the value changed, make sure we have the current value anyways passed in.

			// A disabled set point passes without any store lookups.
			if (enabled)
			{
				var meas = store.Single<Measurement>(setPoint.MeasurementId);
				if (meas.IsNotNull() && meas.IsActive && meas.AllowAlarmTypesBesidesOver == false)
				{
					var chan = store.Single<Channel>(meas.ChannelId);
					if (chan.IsNotNull() && chan.IsActive)
					{
						// An unresolved measurement, channel or module at any step leads to an
						// empty message.
						var mod = store.Single<Module>(chan.ModuleId);
						if (mod.IsNotNull())
						{
							if (IsFunctionalSafetyModule(mod))	//Check to see if it is a functional safety module.
							{
								message = SetPointMethodNotAllowedOnFS.Translate();
							}
						}
					}
				}
			}

			return new Advisory(setPoint.Id, "Enabled", message, SetPointMethodValidation, typeof(SetPoint));
		}
	}
}
