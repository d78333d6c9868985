using System;

namespace Normevex.Core.Extensions
{
    public enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    /// <summary>
    /// UpdatedContent is 6, which is ModifyExistingContent (2) plus a bit of value 4 with no name
    /// of its own.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        UpdatedContent = 6
    }

    /// <summary>
    /// Default is 7, the combination of Access, Assign and
    /// InstantiatedWithFixedConstructorSignature (1 + 2 + 4); it leaves out the value 8.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        Default = 7,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8
    }

    /// <summary>
    /// Default and Itself share the value 1; WithMembers is Itself plus Members (1 + 2).
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = 1,
        Itself = 1,
        Members = 2,
        WithMembers = 3
    }
}
