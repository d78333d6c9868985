namespace Normevex.CoreDisplay.Extensions
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Normevex.Core.Client.Helpers;
  using Normevex.Core.Domain;
  using Normevex.Core.Domain.DataRecords;
  using Normevex.Core.Extensions;
  using Normevex.Core.Interfaces;
  using Normevex.Core.Model;
  using OSIsoft.AF.Asset;
  using OSIsoft.AF.Time;

  public static class AFExtensions
  {
    public static DateTime ToLocalTime(this AFTime afTime)
    {
      return Convert.ToDateTime((DateTime)afTime).ToLocalTime();
    }

    // The times that we receive from HIS are UTC;
    // previously converting these to local time resulting in excessively long load times.
    public static DateTime ToUniversalTime(this AFTime afTime)
    {
      return Convert.ToDateTime((DateTime)afTime).ToUniversalTime();
    }

    //// DEVINT-20853 Provide Ticks in UTC time zone
    public static long Ticks(this AFTime afTime)
    {
      // Ticks come from the DateTime exactly as cast, with no local or universal conversion,
      // unlike the two methods above.
      return Convert.ToDateTime((DateTime)afTime).Ticks;
    }

    public static double ToDouble(this AFValue afValue)
    {
      return Convert.ToDouble(afValue.Value);
    }

    /// <summary>
    /// Returns false with result set to NaN instead of throwing when Value cannot become a double,
    /// and the failure is logged.
    /// </summary>
    public static bool TryToDouble(this AFValue afValue, out double result)
    {
      try
      {
        result = afValue.ToDouble();
        return true;
      }
      catch (Exception e)
      {
        e.Log("Failed to convert data.");
      }

      result = double.NaN;
      return false;
    }

    public static bool ToBool(this AFValue afValue)
    {
      return Convert.ToBoolean(afValue.Value);
    }

    public static int ToInt(this AFValue afValue)
    {
      return Convert.ToInt32(afValue.Value);
    }

    public static uint ToUint(this AFValue afValue)
    {
      return Convert.ToUInt32(afValue.Value);
    }

    public static long ToLong(this AFValue afValue)
    {
      return Convert.ToInt64(afValue.Value);
    }

    public static Guid<IAsset> Id(this AFElement element)
    {
      return new Guid<IAsset>(element.ID);
    }

    public static IList<AFValue> SequentiallyDistinct(this IList<AFValue> afValues)
    {
      List<AFValue> ret = new List<AFValue>();
      foreach (var val in afValues.Where(x => x != null && x.IsGood))
      {
        if (!ret.Any())
        {
          ret.Add(val);
          continue;
        }

        // The comparison is against the last value kept, not the last value seen.
        if (ret.Last().ToDouble() != val.ToDouble())
        {
          ret.Add(val);
        }
      }

      return ret;
    }
  }
}
