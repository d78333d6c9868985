/*
 * Builds an Advisory for a transducer's channel, carrying a translated warning when the
 * transducer's OK limits sit too near zero. The constructor takes the transducer's parent as the
 * channel; this stays null if the transducer is null or its parent is not a Channel.
 * CheckTransducerOKLimits checks only channels whose parent passes the base
 * IsFunctionalSafetyModule test.
 */
using System;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using static Normevex.Core.Domain.UnitSet;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	public class TransducerOKLimitValidationFS : BaseValidationFS
	{
		#region Public Constant
		public const string TransducerOKLimitValidation = "TransducerOKLimitValidation";
		public const string OKLimitTooCloseToZeroVolts = "OKLimitTooCloseToZeroVolts";
		public const float OKLimitToleranceForFunctionalSafety = 0.5f;
		#endregion Public Constant

		#region Private Variables
		Transducer transducer = null;
		Channel channel = null;
		#endregion Private Variables

		#region Consturctor(s)
		public TransducerOKLimitValidationFS(Transducer transducer_rec)
		{
			this.transducer = transducer_rec;

			if(this.transducer.IsNotNull())
			{
				Record record = transducer.GetParent();
				this.channel = record as Channel;
			}
		}
		#endregion Consturctor(s)

		#region Public Methods
		public Advisory CheckTransducerOKLimits(IStore store)
		{
			string result_info = string.Empty;

			if(this.transducer.IsNotNull() && 
				this.channel.IsNotNull() && 
				IsChannelOnFunctionalSafetyModule(this.channel))
			{
				// Magnitudes are compared, so limits of -0.3 and 0.3 both fall within 0.5 and
				// trigger the warning.
				float maximumOK = Math.Abs(this.transducer.MaximumOK);
				float minimumOK = Math.Abs(this.transducer.MinimumOK);

				TransducerType transducerType = transducer.Meta as TransducerType;
				bool isBadTemperatureLimitRange = false;

				// For types with a unit set other than temperature or none, a range spanning zero
				// is also flagged, for example -2 to 3, even though both ends exceed 0.5.
				if(transducerType.IsNotNull() && transducerType.UnitSetId != TemperatureSetId && transducerType.UnitSetId != NoUnitSetId)
				{
					isBadTemperatureLimitRange = this.transducer.MaximumOK >= 0 && this.transducer.MinimumOK <= 0;
				}

				if((maximumOK <= OKLimitToleranceForFunctionalSafety || minimumOK <= OKLimitToleranceForFunctionalSafety) || isBadTemperatureLimitRange)
				{
					result_info = string.Format(OKLimitTooCloseToZeroVolts.Translate(), OKLimitToleranceForFunctionalSafety);
				}
			}

			// Without a channel the advisory carries Guid.Empty and no message; otherwise an empty
			// message means the limits passed.
			if(this.channel.IsNull() )
			{
				return new Advisory(Guid.Empty, "Channel", "", TransducerOKLimitValidation, typeof(Channel));
			}
			else
			{
				return new Advisory(channel.Id, "Channel", result_info, TransducerOKLimitValidation, typeof(Channel));
			}
		}
		#endregion Public Methods

		#region Private Methods
		/// <summary>
		/// Casts the channel's parent to Module and defers to the base IsFunctionalSafetyModule; a
		/// null channel or parent gives false.
		/// </summary>
		private bool IsChannelOnFunctionalSafetyModule(Channel channel_rec)
		{
			bool result = false;

			if(channel_rec.IsNotNull())
			{
				Record record = channel_rec.GetParent();

				if(record.IsNotNull() && IsFunctionalSafetyModule(record as Module))
				{
					result = true;
				}
			}

			return result;
		}
		#endregion Private Methods
	}
}
