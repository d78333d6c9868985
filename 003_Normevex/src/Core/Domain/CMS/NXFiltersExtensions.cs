/*
 * Maps each NXFilters value to a one-character label and to a numeric factor. Both switches cover
 * the same three cases and throw NotImplementedException for any other value, including combined
 * or unlisted enum values.
 */
namespace Normevex.Core.Domain.CMS
{
    public static class NXFiltersExtensions
    {
        public static string ConvertToString(this NXFilters filter)
        {
            switch (filter)
            {
                case NXFilters.Filter1X:
                    return "1";
                case NXFilters.Filter2X:
                    return "2";
                case NXFilters.FilterNX:
                    return "N";
                default:
                    throw new System.NotImplementedException();
            }
        }

        public static float ConvertToFloat(this NXFilters filter, float nxValue)
        {
            switch (filter)
            {
                case NXFilters.Filter1X:
                    return 1;
                case NXFilters.Filter2X:
                    return 2;
                case NXFilters.FilterNX:
                    // Only this case uses the argument. For example, FilterNX with nxValue 3.5
                    // gives 3.5, while Filter2X gives 2 whatever nxValue is.
                    return nxValue;
                default:
                    throw new System.NotImplementedException();
            }
        }
    }
}
