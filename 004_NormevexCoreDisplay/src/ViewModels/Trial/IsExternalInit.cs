namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler emit init-only setters (the records in this folder) for .NET Framework.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
