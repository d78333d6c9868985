/*
 * Shortcuts over ITimeService.GetTime with CacheId.Empty: the slider range uses Start and End of
 * the second tuple item, and the dynamic time is the first item.
 */
namespace Normevex.Core.Interfaces
{
    using Normevex.Core.Client.Helpers;
    using Normevex.Core.Domain.CMS;

    public static class ITimeServiceExtensions
    {
        public static Range<System.DateTime> GetSliderRange(this ITimeService service)
        {
            return new Range<System.DateTime>(service.GetTime(CacheId.Empty).Item2.Start, service.GetTime(CacheId.Empty).Item2.End);
        }

        public static System.DateTime GetDynamicTime(this ITimeService service)
        {
            return service.GetTime(CacheId.Empty).Item1;
        }
    }
}
