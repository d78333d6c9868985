/*
 * Measures unmanaged (marshaled) sizes of types and objects with Marshal.SizeOf.
 */
using System;
using System.Runtime.InteropServices;

namespace Normevex.Core.Extensions
{
    public static class SizeCalculator
    {
        public static int SizeOf<T>()
        {
            try
            {
                return Marshal.SizeOf(typeof(T));
            }
            catch (ArgumentException)
            {
                // Marshal.SizeOf(Type) throws ArgumentException for generic types, so T is wrapped
                // in a struct field and the boxed wrapper is measured instead.
                return Marshal.SizeOf(new TypeSizeProxy<T>());
            }
        }

        public struct TypeSizeProxy<T>
        {
            public T PublicField;
        }

        public static int GetSize(this object obj)
        {
            return Marshal.SizeOf(obj);
        }
    }
}
