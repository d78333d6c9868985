using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// Decides whether a series of values is transient (changing) or steady.
    /// </summary>
    public interface ITransientDetection
    {
        int TransientWindowInSeconds { get; set; }
        float TransientDetectionSpeedSlowLimit { get; set; }
        float TransientDetectionSpeedSlow { get; set; }
        float TransientDetectionSpeedMediumLimit { get; set; }
        float TransientDetectionSpeedMediumPercent { get; set; }
        float TransientDetectionSpeedFastPercent { get; set; }

        IList<Tuple<bool, DateTime, DateTime>> GetTransientRanges(IList<NormevexValue> values, float limitOverride);

        bool IsTransient(IList<NormevexValue> values, DateTime startTime, DateTime endTime, float limitOverride, out NormevexValue minValueInWindow, out NormevexValue maxValueInWindow);
    }
}
