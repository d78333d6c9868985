#pragma warning disable 1591

#if ! NETCOREAPP1_0 && ! NETSTANDARD1_1 && ! NETSTANDARD1_2 && ! NULLABLE_OVERRIDE
using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>Indicates whether a reference type is nullable or nullable when a method returns normally.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>The references array.</summary>
        public readonly byte[] NullableFlags;

        /// <summary>Initializes the attribute.</summary>
        public NullableAttribute(byte a) { NullableFlags = new byte[] { a }; }

        /// <summary>Initializes the attribute.</summary>
        public NullableAttribute(byte[] a) { NullableFlags = a; }
    }
}
#endif
#if ! NETCOREAPP1_0 && ! NETSTANDARD1_1 && ! NETSTANDARD1_2 && ! NETSTANDARD1_3 && ! NULLABLE_OVERRIDE
namespace System.Runtime.CompilerServices
{
    /// <summary>Indicates whether a reference type is nullable or nullable when a method returns normally.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>The flag.</summary>
        public readonly byte Flag;

        /// <summary>Initializes the attribute.</summary>
        /// <param name="a">The flags attribute.</param>
        public NullableContextAttribute(byte a) { Flag = a; }
    }
}
#endif
