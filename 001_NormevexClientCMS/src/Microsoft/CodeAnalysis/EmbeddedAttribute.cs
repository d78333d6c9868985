namespace Microsoft.CodeAnalysis;

/// <summary>
/// Defined here so the compiler can reference it when the framework doesn't ship it.
/// </summary>
[global::System.Runtime.CompilerServices.CompilerGenerated]        //Needed to hide this class from the public view locator
[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Enum | System.AttributeTargets.Interface | System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
sealed class EmbeddedAttribute : System.Attribute
{
}
