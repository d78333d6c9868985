using System;
using System.ServiceModel;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Null and condition checks, and the conversion of caught exceptions into WCF faults.
    /// </summary>
    public static class PreconditionExtensions
    {
        #region Null checks

        public static bool IsNull(this object obj)
        {
            return obj == null;
        }

        public static bool IsNotNull(this object obj)
        {
            return obj != null;
        }

        /// <summary>
        /// The evaluator's result for the value, or failureValue when the value is null.
        /// </summary>
        public static TResult Return<TInput, TResult>(this TInput value, Func<TInput, TResult> evaluator, TResult failureValue)
        {
            return value == null ? failureValue : evaluator(value);
        }

        /// <summary>
        /// Throws an ArgumentException when the id is Guid.Empty.
        /// </summary>
        public static void NotEmpty(this Guid id)
        {
            if (id == Guid.Empty)
            {
                throw new ArgumentException("Id must not be empty");
            }
        }

        #endregion

        #region Conditions

        /// <summary>
        /// Throws a new T carrying the message when the condition holds.
        /// </summary>
        public static void Throws<T>(this bool condition, string message) where T : Exception
        {
            if (condition)
            {
                throw (T)Activator.CreateInstance(typeof(T), message);
            }
        }

        /// <summary>
        /// Throws a new T when the object is null.
        /// </summary>
        public static void NotNull<T>(this object obj) where T : Exception
        {
            obj.IsNull().Throws<T>("Value must not be null");
        }

        public static bool Not(this bool condition)
        {
            return !condition;
        }

        /// <summary>
        /// The second condition is evaluated only when the first holds.
        /// </summary>
        public static bool And(this bool condition, Func<bool> other)
        {
            return condition && other();
        }

        /// <summary>
        /// True when the value lies between low and high; the bounds count as inside only when
        /// inclusive is set.
        /// </summary>
        public static bool IsInRange<T>(this T value, T low, T high, bool inclusive = false) where T : IComparable<T>
        {
            return inclusive
                ? value.CompareTo(low) >= 0 && value.CompareTo(high) <= 0
                : value.CompareTo(low) > 0 && value.CompareTo(high) < 0;
        }

        #endregion

        #region Faults

        /// <summary>
        /// Passes the exception to the WCF client as an untyped fault carrying its message.
        /// </summary>
        public static void Fault(this Exception ex)
        {
            if (ex.IsNull())
                return;

            throw new FaultException(ex.Message);
        }

        /// <summary>
        /// An exception of type T is passed to the WCF client as a FaultException&lt;T&gt; (the
        /// operations declare these types with FaultContract). Any other exception is returned so
        /// the next Fault in the chain can handle it.
        /// </summary>
        public static Exception Fault<T>(this Exception ex) where T : Exception
        {
            if (ex is T detail)
            {
                throw new FaultException<T>(detail, ex.Message);
            }
            return ex;
        }

        /// <summary>
        /// An exception of type TIn is passed to the WCF client as a FaultException&lt;TOut&gt;
        /// whose detail is a new TOut carrying the original message. Any other exception is
        /// returned so the next Fault in the chain can handle it.
        /// </summary>
        public static Exception Fault<TIn, TOut>(this Exception ex) where TIn : Exception where TOut : Exception
        {
            if (ex is TIn)
            {
                var detail = (TOut)Activator.CreateInstance(typeof(TOut), ex.Message);
                throw new FaultException<TOut>(detail, ex.Message);
            }
            return ex;
        }

        #endregion
    }
}
