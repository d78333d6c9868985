/*
 * Declares the exception-deviation contracts. A per-measurement filter holds thresholds, the
 * previous and exception values, and plain and running averages. A helper holds tuning constants
 * and builds filters from a measurement or a location. A service processes record and fast-trend
 * data, is initialized from configuration records with an adaptive flag, and takes filters per
 * measurement Guid.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IExceptionDeviation
    {
        float ValuesPerSecond { get; set; }
        /// <summary>
        /// Both bounds are TimeSpan values, so the unit travels with the value whatever the
        /// property names say.
        /// </summary>
        TimeSpan ExceptionMaxTimeSpanInSeconds { get; set; }
        TimeSpan ExceptionMinTimeSpanInSeconds { get; set; }
        NormevexValue ExceptionValue { get; set; }
        NormevexValue PreviousValue { get; set; }
        float ExceptionDeviation { get; set; }
        float AlternateExceptionDeviation { get; set; }
        bool IsStepValue { get; set; }
        Guid MeasurementTypeId { get; set; }
        int RunningAverageSeconds { get; set; }
        void AddValue(NormevexValue v);
        void ResetAverage();
        double GetAverage();
        /// <summary>
        /// Unlike GetAverage, which returns a plain double, this returns a nullable double, so
        /// callers must handle null before using the result.
        /// </summary>
        double? GetRunningAverage(NormevexValue v);
        void ResetRunningAverage();
        /// <summary>
        /// Any implementation must assign both out values before it returns, so a caller can read
        /// prevValue and exceptionValue without initializing them.
        /// </summary>
        void PerformExceptionDeviation(bool useSteadyStateExceptionDeviation, NormevexValue currentValue, out NormevexValue prevValue, out NormevexValue exceptionValue);
        /// <summary>
        /// The caller supplies dataOutPoints, so that list stays owned by the caller; nothing is
        /// returned.
        /// </summary>
        void EvaluateExceptionData(bool useSteadyStateExceptionDeviationSettings, IList<NormevexValue> dataOutPoints, NormevexValue currentValue);
    }

    /// <summary>
    /// Most settings are float tuning values; the discrete value and the minimum and maximum times
    /// in seconds are ints.
    /// </summary>
    public interface IExceptionDeviationHelper
    {
        float ExcDevSlowSpeedUpperLimit { get; set; }
        float ExcDevSlowSpeedValue { get; set; }
        float ExcDevMediumSpeedUpperLimit { get; set; }
        float ExcDevMediumSpeedSpanMultiplier { get; set; }
        float ExcDevFastSpeedSpanMultiplier { get; set; }
        float ExcDevVoltageValue { get; set; }
        float ExcDevPercentValueSpanMultiplier { get; set; }
        float ExcDevPhaseValueMultipliedByNx { get; set; }
        float ExcDevPhaseSteadyState { get; set; }
        float ExcDevTemperatureValue { get; set; }
        float ExcDevAcousticValue { get; set; }
        float ExcDevProcessVariableSpanDivisor { get; set; }
        float ExcDevVelocityIntegratedValueDividedByScaleFactor { get; set; }
        float ExcDevMilValueDividedByScaleFactor { get; set; }
        float ExcDevMilNoSubunitSpanMultiplier { get; set; }
        float ExcDevGravityValueDividedByScaleFactor { get; set; }
        float ExcDevInchPerSecondIntegratedValueDividedByScaleFactor { get; set; }
        float ExcDevMillimeterPerSecondIntegratedValueDividedByScaleFactor { get; set; }
        float ExcDevInchPerSecondValueDividedByScaleFactor { get; set; }
        float ExcDevPressureValueDividedByScaleFactor { get; set; }
        float ExcDevDefaultValueMultipliedByScaleFactor { get; set; }
        float ExcDevDefaultMvLowerLimit { get; set; }
        float CompDevMaxTimeInSeconds { get; set; }
        float CompDevMaxTimeHeartbeatInSeconds { get; set; }
        float ExcDevAlternateSettingMultiplier { get; set; }
        int ExcDevDiscreteValue { get; set; }
        int ExcDevMaxTimeInSeconds { get; set; }
        int ExcDevMinTimeInSeconds { get; set; }
        /// <summary>
        /// Two factories: one from a Measurement and the configuration records, one from a Location
        /// and an IProvider.
        /// </summary>
        IExceptionDeviation CreateExceptionDeviation(Measurement meas, IList<Record> configRecords);
        IExceptionDeviation CreateExceptionDeviation(Location loc, IProvider provider);
    }

    /// <summary>
    /// IsActive can be set from outside; ProcessNow takes and returns a FastTrendList, while the
    /// other two process lists of records or IFastTrend.
    /// </summary>
    public interface IExceptionDeviationService
    {
        bool IsActive { get; set; }
        IList<Record> ProcessAllData(IList<Record> dataIn);
        IList<IFastTrend> ProcessFastTrendData(IList<IFastTrend> dataIn);
        FastTrendList ProcessNow(FastTrendList dataIn);
        void Initialize(IList<Record> configRecords, bool isAdaptive);
        void SetMeasurementException(Guid measId, IExceptionDeviation excDeviation);
        bool IsTransient(Guid measId);
    }
}
