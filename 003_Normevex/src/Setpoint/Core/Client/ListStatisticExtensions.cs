using System;
using System.Collections.Generic;
namespace Setpoint.Core.Client
{
	/// <summary>
	/// Extension logic for the List{float} class.
	/// </summary>
	public static class ListStatisticExtensions
	{
		/// <summary>
		/// Calculate the mean of a series.
		/// </summary>
		public static float Mean( this List<float> values )
		{
			// An empty list returns 0 here; the private overload would otherwise divide by zero
			// and give NaN.
			if ( values.Count != 0 )
			{
				return values.Mean( 0, values.Count );
			}
			else
			{
				return 0.0F;
			}
		}
		/// <summary>
		/// Calculate the mean of a series.
		/// </summary>
		private static float Mean( this List<float> values, int start, int end )
		{
			float s = 0;

			for ( int i = start; i < end; i++ )
			{
				s += values[ i ];
			}

			// The sum is a float, so long series lose precision; for values 2, 4 and 6 the result
			// is 12 / 3 = 4.
			return s / ( end - start );
		}
		/// <summary>
		/// Calculate the variance of a series.
		/// </summary>
		private static double Variance( this List<float> values, float mean, int start, int end )
		{
			double s = 0;
			int i;

			for ( i = start; i < end; i++ )
			{
				s += Math.Pow( ( values[ i ] - mean ), 2 );
			}

			int n = ( end - start );
			// Only public callers start at 0, so the divisor is always the full count (population
			// variance); the n - 1 branch runs only for sub-ranges that start after 0.
			if ( start > 0 )
			{
				n -= 1;
			}

			// With an empty range n is 0 and the result is NaN; for 2, 4, 6 around mean 4 the sum
			// is 8, giving 8 / 3.
			return s / n;
		}
		/// <summary>
		/// Compute the standard deviation of a series.
		/// </summary>
		public static double StandardDeviation( this List<float> values )
		{
			// An empty list returns 0 rather than NaN from the variance division.
			if ( values.Count != 0 )
			{
				return values.StandardDeviation( 0, values.Count );
			}
			else
			{
				return 0.0d;
			}
		}
		/// <summary>
		/// Compute the standard deviation of a series.
		/// </summary>
		private static double StandardDeviation( this List<float> values, int start, int end )
		{
			//compute the mean 
			var mean = values.Mean( start, end );
			//compute the variance
			var variance = values.Variance( mean, start, end );

			return Math.Sqrt( variance );
		}

	}
}
