/*
 * Service contract exposing a configured time zone id and converting UTC times into that zone.
 */
using System;

using Normevex.Core.Interfaces;

namespace Normevex.Core.TimeZone {
    public interface ITimeZoneService :IService {
        String TimeZoneId { get; }
        DateTime ConvertUTCToConfigTimeZone ( DateTime utc );
    }
}
