namespace Normevex.Core.Domain
{
   using System;
   using System.Linq;
   using Normevex.Core.Extensions;
   using Normevex.Core.Model;
   using Normevex.Core.Interfaces;

   /// <summary>
   /// Base class for range checks.
   /// </summary>
   public abstract class TransducerRangeCrossCheck
   {
      /// <summary>  
      ///  GUID for the transducer type PV.
      /// </summary>
      private static readonly Guid TMM_PV = new Guid("bf9e6586-488a-47ec-aeb0-b535f4826369");

      /// <summary>The error message for transducer is valid for measurements</summary>
      public const string TransducerIsValidForMeasurementsError = "TransducerIsValidForMeasurementsError";
      public const string NormalTransducerIsValidForMeasurementsError = "NormalTransducerIsValidForMeasurementsError";
      public const string CompositeTransducerIsValidForMeasurementsError = "CompositeTransducerIsValidForMeasurementsError";
      public const string TransducerRangeIsValidForTripMultiplyValuesError = "TransducerRangeIsValidForTripMultiplyValuesError";
      public const string CompositeTransducerRangeIsValidForTripMultiplyValuesError = "CompositeTransducerRangeIsValidForTripMultiplyValuesError";

      #region Range Buffers
      /// <summary>The FSR range buffer</summary>
      public const float FSR_RangeBuffer = 1.0f; // 1 millivolt

      /// <summary>The FSR zero position range buffer</summary>
      public const float FSR_ZeroPositionRangeBuffer = 0.05f; // 0.05 millivolt

      /// <summary>Peak-to-peak conversion value</summary>
      public const float PeakToPPConversion = 2.0f;

      /// <summary>Peak-to-peak to peak-to-peak conversion value</summary>
      public const float PPToPP = 1.0f;
      #endregion

      /// <summary>The check to run</summary>
      protected RangeChecks Check;

      /// <summary>The error message</summary>
      private string errorMessage;

      /// <summary>Executes the range validation</summary>
      /// <param name="channel">Channel object</param>
      /// <param name="transducer">The transducer</param>
      /// <param name="max">The maximum measurement</param>
      /// <param name="min">The minimum measurement</param>
      /// <returns>True if input is invalid, otherwise; false.</returns>
      protected abstract bool RangeValidation(Channel channel, Transducer transducer, Measurement max, Measurement min);

      /// <summary>Executes the TripMultiply range validation</summary>
      /// <param name="channel">Channel object</param>
      /// <param name="transducer">The transducer</param>
      /// <param name="max">Measurement that has absolute maximum value of set point x TripMuilply</param>
      /// <param name="setpoint">Set Point with max value</param>
      /// <returns>True if input is invalid, otherwise; false.</returns>
      protected abstract bool TripMultiplyRangeValidation(Channel channel, Transducer transducer, Measurement max, SetPoint setpoint);

      /// <summary>
      ///  Default constructor
      /// </summary>
      protected TransducerRangeCrossCheck()
      {
         // The default message is replaced by the FormatError and *ErrorMessage helpers, which
         // subclasses call before returning true from a validation; the field lives on the
         // instance, so a check object carries the last formatted message into later calls.
         this.errorMessage = TransducerIsValidForMeasurementsError.Translate();
      }

      /// <summary>The zero position range buffer</summary>
      /// <returns>The buffer.</returns>
      protected virtual float ZeroPositionRangeBuffer()
      {
         return FSR_ZeroPositionRangeBuffer;
      }

      /// <summary>Validates that transducer is valid for measurements</summary>
      /// <param name="channel">The channel</param>
      /// <param name="store">The state of .</param>
      /// <returns>An advisory.</returns>
      public Advisory TransducerIsValidForMeasurements(Channel channel, IStore store)
      {
         // An empty message means the check passed; the Advisory is always returned, even for
         // inactive channels or a missing transducer.
         string message = string.Empty;
         AdvisoryType type = AdvisoryType.Error;

         // Inactive channels are never checked and yield an empty Error advisory.
         if (channel.IsActive)
         {
            Transducer transducer = store.Single<Transducer>(channel.TransducerId);
            if (transducer != null)
            {
               // Get the needed measurements
               var alarms = channel.MeasurementsConfig.Where(m => m.Unit.ConversionUnitId == transducer.Unit.ConversionUnitId && ((MeasurementType)m.Meta).RangeCheck == this.Check).ToList();
               // Only measurements whose unit shares the transducer's conversion unit and whose
               // meta names this check are compared; with none, nothing is reported.
               if (alarms.Count > 0)
               {
                  // With no enabled setpoints on any matched measurement, a violation is
                  // downgraded to a warning.
                  if (!alarms.Any(m => m.HasEnabledSetpoints))
                  {
                     type = AdvisoryType.Warning;
                  }

                  // Extremes are compared in base units so measurements in different display units
                  // rank correctly; on a tie the earlier measurement wins because the comparison
                  // is strict.
                  Measurement max_alarm = alarms.Aggregate(alarms.First(), (before, current) => Unit.ConvertToBase(channel, current, current.Maximum) > Unit.ConvertToBase(channel, before, before.Maximum) ? current : before);
                  // The minimum is taken independently, so max_alarm and min_alarm may be
                  // different measurements.
                  Measurement min_alarm = alarms.Aggregate(alarms.First(), (before, current) => Unit.ConvertToBase(channel, current, current.Minimum) < Unit.ConvertToBase(channel, before, before.Minimum) ? current : before);

                  // Gap Differential Measurement all have the same scale factor, it's merely a pseudonym, use the transducers scale factor
                  if (!max_alarm.IsIntegrated && Math.Abs(transducer.ScaleFactor) * (max_alarm.Unit.ConvertBackToBase(max_alarm.Maximum) - min_alarm.Unit.ConvertBackToBase(min_alarm.Minimum)) < 30f)
                  {
                     // Non-integrated spans whose base span times the absolute scale factor is
                     // under 30 are rejected before any range test; for example a scale factor of
                     // 200 with a span of 0.1 gives 20, which fails.
                     message = "BelowMinimumResolution".Translate();
                  }
                  else if (this.RangeValidation(channel, transducer, max_alarm, min_alarm))
                  {
                     // The range check runs first, and the trip multiply check runs only when the
                     // plain range passes, so at most one message is produced.
                     message = this.errorMessage;
                  }
                  else
                  {
                     Measurement measurementWithMaxTripMultiplyValue = null;
                     SetPoint setpointForMeasurementWithMaxTripMultiplyValue = null;

                     // Starting at 0 means only setpoints with a positive value times multiplier
                     // can be selected; if none qualify, both trackers stay null and the trip
                     // check is skipped.
                     float tripMultiplyMaxValue = 0;

                     // Find the largest Absolute value of set point * TripMuilply 
                     alarms.Each(m =>
                     {
                        // A multiplier of 1 or less never enlarges the range, so such measurements
                        // are left out.
                        if (m.TripMultiply > 1) // Skip default behavior of 1
                        {
                           // Find the largest setpoint for this measurement that is enabled
                           var measurementSetPoints = store.All(new SetPoint()).Where(s => s.MeasurementId == m.Id && s.Enable && s.OverValueEnabled)
                              .ToList();

                           measurementSetPoints.Each(s =>
                           {
                              // Strictly greater keeps the first setpoint found when several give
                              // the same product; for example 10 x 3 and 15 x 2 both give 30, so
                              // the first one encountered is kept.
                              if (s.Value * m.TripMultiply > tripMultiplyMaxValue)
                              {
                                 tripMultiplyMaxValue = (float)(s.Value * m.TripMultiply);
                                 measurementWithMaxTripMultiplyValue = m;
                                 setpointForMeasurementWithMaxTripMultiplyValue = s;
                              }
                           });
                        }
                     });

                     // Now validate TripMultiply value of setpoint*TripMultiply using Composite or non Composite calculation
                     if (measurementWithMaxTripMultiplyValue.IsNotNull() && setpointForMeasurementWithMaxTripMultiplyValue.IsNotNull()
                        && this.TripMultiplyRangeValidation(channel, transducer, measurementWithMaxTripMultiplyValue, setpointForMeasurementWithMaxTripMultiplyValue))
                     {
                        message = this.errorMessage;
                     }
                  }
               }
            }
         }

         // The check name serves as both the advisory key and its category.
         return new Advisory(channel.Id, this.Check.Name(), message, this.Check.Name(), typeof(Channel), type);
      }

      /// <summary>Check min max zero position</summary>
      /// <param name="maximum">The maximum</param>
      /// <param name="minimum">The minimum</param>
      /// <param name="zeroPos">The zero position</param>
      /// <returns>A bool.</returns>
      public static bool CheckMinMaxZeroPosition(float maximum, float minimum, float zeroPos)
      {
         // True means the zero position falls outside [minimum, maximum]; for example max 5, min 1
         // with zero 0 is flagged.
         return maximum < zeroPos || minimum > zeroPos;
      }

      /// <summary>The check min max</summary>
      /// <param name="maximum">The maximum.</param>
      /// <param name="minimum">The minimum.</param>
      /// <param name="lowerRange">The lower range.</param>
      /// <param name="upperRange">The upper range.</param>
      /// <returns>True when valid, otherwise; false.</returns>
      protected static bool CheckMinMax(float maximum, float minimum, double lowerRange, double upperRange)
      {
         // Returns true when either end lies outside [lowerRange, upperRange], which is the
         // invalid case despite the summary.
         return maximum > upperRange || maximum < lowerRange || minimum < lowerRange || minimum > upperRange;
      }

      /// <summary>The get sign</summary>
      /// <param name="direction">The direction.</param>
      /// <param name="transducerChange">The transducer change.</param>
      /// <returns>The sign.</returns>
      protected float GetSign(NormalThrustDirection direction, TowardsTransducerVoltageChange transducerChange)
      {
         // The sign flips to -1 only when thrust direction and voltage change oppose each other,
         // so the range is mirrored about zero.
         return ((direction == NormalThrustDirection.AwayFromProbe && transducerChange == TowardsTransducerVoltageChange.Positive) ||
                 (direction == NormalThrustDirection.TowardProbe && transducerChange == TowardsTransducerVoltageChange.Negative))
                   ? -1 : 1;
      }

      /// <summary>The calculate ok range.</summary>
      /// <param name="channel">The channel.</param>
      /// <param name="transducer">The transducer.</param>
      /// <param name="direction">The direction.</param>
      /// <param name="scaleFactor">The scale factor.</param>
      /// <param name="lowerRange">The lower range.</param>
      /// <param name="upperRange">The upper range.</param>
      protected virtual void CalculateOkRange(Channel channel, Transducer transducer, NormalThrustDirection direction, double scaleFactor, out double lowerRange, out double upperRange)
      {
         float max = transducer.MaximumOK, min = transducer.MinimumOK, zero = transducer.ZeroPosition;

         // Convert from uV/um to uV/mm
         if (channel.TypeId == TMM_PV)
         {
            // For this channel type the OK limits and zero position are divided by 1000 before
            // scaling, so the range comes out in different units from the other types.
            max = transducer.MaximumOK / 1000f;
            min = transducer.MinimumOK / 1000f;
            zero = transducer.ZeroPosition / 1000f;
         }

         float buffer = this.ZeroPositionRangeBuffer();
         float sign = this.GetSign(direction, transducer.TowardsTransducerVoltageChange);

         // The buffer narrows both ends toward zero: it is subtracted from the maximum OK limit
         // and added back on the minimum side.
         double maximum_range = CalculateOkRange(sign, max, zero, scaleFactor, buffer);
         double minimum_range = CalculateOkRange(sign, min, zero, scaleFactor, -1f * buffer);

         // Ends are reordered after applying the sign, so lowerRange <= upperRange whichever sign
         // is used.
         lowerRange = maximum_range > minimum_range ? minimum_range : maximum_range;
         upperRange = maximum_range > minimum_range ? maximum_range : minimum_range;
      }

      /// <summary>Calculates the ok range.</summary>
      /// <param name="sign">The sign.</param>
      /// <param name="okLimit">The OK Limit.</param>
      /// <param name="zeroPosition">The zero position.</param>
      /// <param name="scaleFactor">The scale factor.</param>
      /// <param name="buffer">The buffer.</param>
      /// <returns>The ok range.</returns>
      protected static double CalculateOkRange(float sign, float okLimit, float zeroPosition, double scaleFactor, float buffer)
      {
         // Example: limit 18, zero 10, buffer 0.05, scale 8 and sign 1 give (18 - 10 - 0.05) / 8 =
         // 0.99375.
         return ((okLimit - zeroPosition - buffer) / scaleFactor) * sign;
      }

      /// <summary>Format the error message when violated on a ground referenced transducer</summary>
      /// <param name="transducer">The transducer.</param>
      /// <param name="maximum">Measurements maximum</param>
      /// <param name="minimum">Measurements minimum</param>
      /// <param name="lowerRange">The lower transducer range.</param>
      /// <param name="upperRange">The upper transducer range.</param>
      /// <param name="measurementUnit">The measurement unit.</param>
      protected void FormatError(Transducer transducer, float maximum, float minimum, double lowerRange, double upperRange, Unit measurementUnit)
      {
         // Values arrive in base units and are converted back for display only when a unit is
         // given; otherwise they are shown raw with no unit label.
         float measurementMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(minimum) : minimum;
         float measurementMax = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(maximum) : maximum;
         double transducerRangeMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(Convert.ToSingle(lowerRange)) : lowerRange;
         double transducerRangeMax = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(Convert.ToSingle(upperRange)) : upperRange;
         string unit = measurementUnit.IsNotNull() ? measurementUnit.DisplayName : string.Empty;

         string zeroOffsetAndOkRangeLimits = "ZeroPositionTransducerIsValidForMeasurementsError";
         // Placeholders run measurement min and max first, then the transducer range, then the
         // unit; the translated template must keep that order.
         this.errorMessage = string.Format(zeroOffsetAndOkRangeLimits.Translate(), measurementMin, measurementMax, transducerRangeMin, transducerRangeMax, unit);
      }

      /// <summary>To the normal error message.</summary>
      /// <param name="transducer">The transducer.</param>
      /// <param name="rangeMin">The range minimum.</param>
      /// <param name="rangeMax">The range maximum.</param>
      /// <param name="transducerRangeMin">The transducer range minimum.</param>
      /// <param name="transducerRangeMax">The transducer range maximum.</param>
      /// <param name="measurementUnit">The measurement unit.</param>
      protected void NormalErrorMessage(Transducer transducer, float rangeMin, float rangeMax, float transducerRangeMin, float transducerRangeMax, Unit measurementUnit)
      {
         float measurementMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(rangeMin) : rangeMin;
         float measurementMax = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(rangeMax) : rangeMax;
         float transducerMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(transducerRangeMin) : transducerRangeMin;
         float transducerMax = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(transducerRangeMax) : transducerRangeMax;
         string unit = measurementUnit.IsNotNull() ? measurementUnit.DisplayName : string.Empty;

         // Unlike FormatError, the transducer range comes first in the arguments here, followed by
         // the measurement range.
         this.errorMessage = string.Format(NormalTransducerIsValidForMeasurementsError.Translate(), transducerMin, transducerMax, measurementMin, measurementMax, unit);
      }

      /// <summary>Composites the error message.</summary>
      /// <param name="transducer">The transducer.</param>
      /// <param name="range">The range.</param>
      /// <param name="transducerRange">The transducer range.</param>
      /// <param name="measurementUnit">The measurement unit.</param>
      protected void CompositeErrorMessage(Transducer transducer, float range, float transducerRange, Unit measurementUnit)
      {
         float measurementMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(range) : range;
         float transducerMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(transducerRange) : transducerRange;
         string unit = measurementUnit.IsNotNull() ? measurementUnit.DisplayName : string.Empty;

         // Composite messages show a single bound each: the transducer value, then the unit, then
         // the measurement value.
         this.errorMessage = string.Format(CompositeTransducerIsValidForMeasurementsError.Translate(), transducerMin, unit, measurementMin);
      }

      /// <summary>Executes the TripMultiply range validation</summary>
      /// <param name="transducer">The transducer.</param>
      /// <param name="rangeMin">Minimum transducer range, calculated using the original TripMultiply value </param>
      /// <param name="rangeMax">Maximum transducer range, calculated using the original TripMuilply value </param>
      /// <param name="transducerRangeMin">Minimum calculated transducer range, using the Modified TripMultiply value </param>
      /// <param name="transducerRangeMax">Maximum calculated ransducer range, using the Modified TripMuilply value </param>
      /// <param name="measurementUnit">The measurement unit.</param>
      protected void TripMultiplyErrorMessage(Transducer transducer, float rangeMin, float rangeMax, float transducerRangeMin, float transducerRangeMax, Unit measurementUnit)
      {
         float transducerModifiedMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(rangeMin) : rangeMin;
         float transducerModifiedMax = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(rangeMax) : rangeMax;
         float modifiedTransducerMinRange = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(transducerRangeMin) : transducerRangeMin;
         float modifiedTransducerMaxRange = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(transducerRangeMax) : transducerRangeMax;
         string unit = measurementUnit.IsNotNull() ? measurementUnit.DisplayName : string.Empty;

         // The arguments are swapped relative to the parameter names: the transducer range values
         // go in first and the range values after.
         this.errorMessage = string.Format(TransducerRangeIsValidForTripMultiplyValuesError.Translate(), modifiedTransducerMinRange, modifiedTransducerMaxRange, transducerModifiedMin, transducerModifiedMax, unit);
      }

      /// <summary>Executes the TripMultiply error message generation for Composite transducers</summary>
      /// <param name="transducer">The transducer.</param>
      /// <param name="range">The range to check for validation.</param>
      /// <param name="transducerRange">The range provided by the transducer used for vailidation.</param>
      /// <param name="measurementUnit">The measurement unit of the measurement where the error occurred.</param>
      protected void TripMultiplyCompositeErrorMessage(Transducer transducer, float range, float transducerRange, Unit measurementUnit)
      {
         float modifiedTransducerMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(range) : range;
         float transducerModifiedMin = measurementUnit.IsNotNull() ? measurementUnit.ConvertBack(transducerRange) : transducerRange;
         string unit = measurementUnit.IsNotNull() ? measurementUnit.DisplayName : string.Empty;

         // The transducer value comes first, then the unit, matching the composite measurement
         // message.
         this.errorMessage = string.Format(CompositeTransducerRangeIsValidForTripMultiplyValuesError.Translate(), transducerModifiedMin, unit, modifiedTransducerMin);
      }
   }
}
