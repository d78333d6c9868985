/*
 * Declares marker attributes that each carry one string for ASP.NET MVC tooling: action and area
 * names, plus format strings for master, partial and view locations, with area-specific variants.
 * None of them act on their value; they only keep what the constructor was given, and
 * AttributeUsage limits where each may be applied.
 */
using System;

namespace Normevex.Core.Extensions
{
    /// <summary>
    /// Applies to methods and parameters; the parameterless form leaves AnonymousProperty null,
    /// which is why it is marked CanBeNull.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcActionAttribute : Attribute
    {
        [CanBeNull]
        public string AnonymousProperty { get; private set; }

        public AspMvcActionAttribute() { }

        public AspMvcActionAttribute([NotNull] string anonymousProperty)
        {
            AnonymousProperty = anonymousProperty;
        }
    }

    /// <summary>
    /// Unlike the action attribute, this one may only be placed on parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcAreaAttribute : Attribute
    {
        [CanBeNull]
        public string AnonymousProperty { get; private set; }

        public AspMvcAreaAttribute() { }

        public AspMvcAreaAttribute([NotNull] string anonymousProperty)
        {
            AnonymousProperty = anonymousProperty;
        }
    }

    /// <summary>
    /// AllowMultiple is true, so an assembly, property or field can carry several location formats,
    /// each kept as a separate attribute instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AspMvcMasterLocationFormatAttribute : Attribute
    {
        [NotNull]
        public string Format { get; private set; }

        public AspMvcMasterLocationFormatAttribute([NotNull] string format)
        {
            this.Format = format;
        }
    }

    /// <summary>
    /// Same shape as the master format attribute: one required format string, repeatable on
    /// assemblies, properties and fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
    {
        [NotNull]
        public string Format { get; private set; }

        public AspMvcPartialViewLocationFormatAttribute([NotNull] string format)
        {
            this.Format = format;
        }
    }

    /// <summary>
    /// Same pattern for plain view locations; the format string is stored unchanged.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AspMvcViewLocationFormatAttribute : Attribute
    {
        [NotNull]
        public string Format { get; private set; }

        public AspMvcViewLocationFormatAttribute([NotNull] string format)
        {
            this.Format = format;
        }
    }

    /// <summary>
    /// Area counterpart of the master location format; the format string is stored as given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
    {
        [NotNull]
        public string Format { get; private set; }

        public AspMvcAreaMasterLocationFormatAttribute([NotNull] string format)
        {
            this.Format = format;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
    {
        [NotNull]
        public string Format { get; private set; }

        public AspMvcAreaPartialViewLocationFormatAttribute([NotNull] string format)
        {
            this.Format = format;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
    {
        [NotNull]
        public string Format { get; private set; }

        public AspMvcAreaViewLocationFormatAttribute([NotNull] string format)
        {
            this.Format = format;
        }
    }
}
