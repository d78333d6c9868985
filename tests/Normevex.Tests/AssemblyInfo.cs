using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The project's records, stores and their static registrations are shared process-wide, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Normevex.Tests
{
    internal static class TestProcess
    {
        /// <summary>
        /// Mono's net.tcp holds a pool thread for each listener's accept and each duplex channel's
        /// receive loop, and each device service's queue holds one; the tests of one process leave
        /// more of these open than the pool's minimum (one per core), and Mono adds threads only
        /// slowly. A client waiting on a host's preamble (the file replicator's) then waited for
        /// an accept that had no thread to run on, so the pool starts with more threads.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            ThreadPool.SetMinThreads(64, 64);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The C# compiler's module initializer mark, which .NET Framework does not ship.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
