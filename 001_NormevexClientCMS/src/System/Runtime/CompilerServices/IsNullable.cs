/*
 * Defines NullableAttribute and NullableContextAttribute, the attributes the C# compiler reads to
 * record nullable reference annotations; both are internal and sealed.
 */
using System;

#pragma warning disable
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
	[global::System.Runtime.CompilerServices.CompilerGenerated]		//Needed to hide this class from the public view locator
	sealed class NullableAttribute : Attribute
	{
		public readonly byte[] NullableFlags;

		/// <summary>
		/// The single-byte constructor wraps its flag in a one-element array so NullableFlags has
		/// the same shape whichever constructor is used.
		/// </summary>
		public NullableAttribute(byte a)
		{
            NullableFlags = new byte[] { a };
        }
		public NullableAttribute(byte[] a) => NullableFlags = a;
	}

	[AttributeUsage(
		AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Struct, AllowMultiple = false, Inherited = false), CompilerGenerated]
	sealed class NullableContextAttribute : Attribute
	{
		public readonly byte Flag;

		public NullableContextAttribute(byte a) => Flag = a;
	}
}
