using System;

namespace Normevex.CoreDisplay.Annotations
{
    public enum AssertionConditionType
    {
        /// <summary>
        /// Indicates that marked method with this parameter works as if System.Diagnostics.Debug.Assert(expression == true) was called.
        /// "expression" here is a parameter that has been marked with this attribute.
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// Indicates that marked method with this parameter works as if System.Diagnostics.Debug.Assert(expression == false) was called.
        /// "expression" here is a parameter that has been marked with this attribute.
        /// </summary>
        IS_FALSE = 1,

        /// <summary>
        /// Indicates that marked method with this parameter works as if System.Diagnostics.Debug.Assert(expression == null) was called.
        /// "expression" here is a parameter that has been marked with this attribute.
        /// </summary>
        IS_NULL = 2,

        /// <summary>
        /// Indicates that marked method with this parameter works as if System.Diagnostics.Debug.Assert(expression != null) was called.
        /// "expression" here is a parameter that has been marked with this attribute.
        /// </summary>
        IS_NOT_NULL = 3
    }

    /// <summary>
    /// Specifies the details of implicitly used symbol when it is marked
    /// with [MeansImplicitUse] or [MeansImplicitUse(true)]
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Combined value is 1 | 2 | 4 = 7. Access, Assign and fixed-signature instantiation are
        /// implied unless a narrower kind is given.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        /// <summary>
        /// Only entity marked with attribute considered used
        /// </summary>
        Access = 1,
        /// <summary>
        /// Indicates implicit assignment to a member
        /// </summary>
        Assign = 2,
        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature
        /// (i.e. attributes, delegates) 
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// Indicates implicit instantiation of a type
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }
    /// <summary>
    /// Specify what is considered to be used implicitly when marked
    /// with [MeansImplicitUse] or [MeansImplicitUse(true)]
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Same value as Itself, 1. Only the marked entity counts as used, not its members.
        /// </summary>
        Default = Itself,
        Itself = 1,
        /// <summary>Members of entity marked with attribute are considered used</summary>
        Members = 2,
        /// <summary>Entity marked with attribute and all its members considered used</summary>
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Describes a dependency between method input and output
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>Indicates that the method is pure and does not access the collection in any way</summary>
        None = 0,
        /// <summary>Indicates that the method only reads the collection contents</summary>
        Read = 1,
        /// <summary>Indicates that the method can change the collection contents by itself without 
        /// an explicit mutator method call</summary>
        ModifyExistingContent = 2,
        /// <summary>Indicates that the method can change the collection contents by 
        /// explicitly calling a mutator method (Add, Remove, Clear)
        /// or does assignment to the collection item</summary>
        UpdatedContent = 6
    }
}
