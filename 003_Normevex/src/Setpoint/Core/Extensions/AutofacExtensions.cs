using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Metadata;

namespace Setpoint.Core.Extensions
{
    /// <summary>
    /// Adds a tag to a registration in order to resolve IEnumerable<Meta<Var>> in an order consistent with the registrations that were made.
    /// N.B. it is also possible to register services to specify ordinality using metadata and filter the IEnumerable. This adds just enough to Autofac to produce an ordered enumerable without breaking the existing API, and may be useful for some other things too.
    /// </summary>
    public static class AutofacExtensions
    {
        /// <summary>
        /// Metadata key holding the registration sequence number.
        /// </summary>
        private const string OrderString = "RankOrder";
        private static int orderCounter;

        /// <summary>
        /// Tags a registration with a counter value marking when it happened.
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> WithOrderTag<TLimit, TActivatorData, TRegistrationStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TRegistrationStyle> builder)
        {
            // Interlocked keeps numbers unique when registrations happen on several threads; the
            // counter is shared by all containers in the process.
            return builder.WithMetadata(OrderString, Interlocked.Increment(ref orderCounter));
        }

        /// <returns>Resolves the IEnumerable<Meta<T>> that a container contains in the order that the instances were registered.</returns>
        public static IEnumerable<T> ResolveOrdered<T>(this IComponentContext context)
        {
            // The indexer throws if a registration of T was made without WithOrderTag, since that
            // metadata key is then absent.
            return context.Resolve<IEnumerable<Meta<T>>>()
                .OrderBy(m => m.Metadata[OrderString])
                .Select(m => m.Value);
        }
    }
}
