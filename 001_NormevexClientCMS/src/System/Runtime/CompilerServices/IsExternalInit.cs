namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// Compiler type for init-only setters, declared locally because .NET Framework 4.8 doesn't
	/// include it.
	/// </summary>
	internal static class IsExternalInit
	{
	}
}
