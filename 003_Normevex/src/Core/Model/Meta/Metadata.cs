/*
 * Provides attribute types that drive validation of record properties, plus a static list of
 * record types the template editor may touch. ParentAttribute confirms that a Guid property refers
 * to a record found in the record's store. RangeAttribute checks a numeric property against bounds
 * either fixed in its constructor or read through record.Value using the MaximumAttribute and
 * MinimumAttribute types. ValueAttribute.Resolve reads a Guid from the property that a member's
 * attribute names. The validators return an empty string on success and a message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Holds only static state, shared by validators and the template editor.
    /// </summary>
    public class Metadata
    {
        /// <summary>
        /// metadata needs a store for validation
        /// </summary>
        public static IStore Store { get; set; }


        /// <summary>
        /// This will be used for the Template Editor, whenever there's an action that performs 
        /// database changes, it will check the supported list to see if the record is qualified for upgrading
        /// any records that are not in the list, will not be effected by the template editor
        /// </summary>
        public static List<Record> SupportedTemplateRecordTypes = new List<Record>()
        {
            new Template(),
            new Channel(),
            new Transducer(),
            new Measurement(),
            new SetPoint(),
            new MeasurementType(),
            new TransducerType(),
            new ChannelType(),
            new Relationship(),
            new ModuleType(),
            new RelationshipType(),
            new Module(),
            new InputBlock(),
            new OperatorBlock(),
            new Relay(),
            new Tag(),
            new TagOrder(),
            new AnalogOutput(),
            new Unit(),
            new UnitSet(),
            new PhaseTrigger(),
            new BandPass(),
            new Speed(),
            new UnitLookup(),
            new ProcessVariable(),
            new PlaceHolder(),
            new NX(),
            new ModbusGroup(),
            new MeasurementGroup(),
            new SystemRecord(),
            new WindowSpan(),
            new RecipThrow(),
            new Position(),
            new TrackingFilter(),
            new Waveform(),
            new ModbusRegister(),
            new RecipCylinder(),
            new Contact(),
            new RollingElementBearing(),
            new HydroAsset(),
            new HydroChannel(),
            new ScaleType(),
            new SegmentRange()
        };

       }

    public class ParentAttribute : RelationshipAttribute, IValidation
    {
        /// <summary>
        /// When false, Validate skips the lookup and always reports success; the constructor starts
        /// it false.
        /// </summary>
        public bool Exists { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public Type Type { get; set; }

        public ParentAttribute(Type type)
        {
            Exists = false;
            Type = type;
        }

        #region Implementation of IValidation
        /// <summary>
        /// Validates the value on the Property
        /// </summary>
        /// <param name="record"></param>
        /// <param name="property"></param>
        /// <returns></returns>
        public override string Validate(Record record, string property)
        {
            // Builds a probe of the configured Type via Activator, which needs a parameterless
            // constructor, gives it the Guid held by the property, and asks the record's own store
            // for a match. The property value must be a boxed Guid or the cast throws. A null
            // result yields "No Parent"; anything else yields an empty string.
            var returnString = string.Empty;
            if (Exists)
            {
                // this just needs to exist in the database, see if the record returns
                var parent = (Record)Activator.CreateInstance(Type);
                parent.Id = (Guid)record.GetProperty(property);
                parent = record.Store.Single(parent);
                if (parent == null)
                {
                    returnString = "No Parent";
                }

            }
            return returnString;
        }
        #endregion Implementation of IValidation
    }

    /// <summary>
    /// Stores a property name in Name; RangeAttribute passes this attribute's type to record.Value
    /// to fetch the maximum.
    /// </summary>
    public class MaximumAttribute : ValueAttribute
    {
        public MaximumAttribute(string property)
        {
            Name = property;
        }
    }
    /// <summary>
    /// The minimum counterpart, fetched the same way by RangeAttribute.
    /// </summary>
    public class MinimumAttribute : ValueAttribute
    {
        public MinimumAttribute(string property)
        {
            Name = property;
        }
    }

    /// <summary>
    /// RangeAttribute
    /// </summary>
    public class RangeAttribute : ValidationAttribute, IValidation
    {
        #region constant

        /// <summary>
        /// Resource keys passed through Translate to get format strings; ErrorId defaults to
        /// RangeError and can be replaced per use.
        /// </summary>
        public const string RangeError = "RangeError";
        public const string NotEqual = "NotEqual";

        #endregion

        #region member fields

        /// <summary>
        /// These are set only by the two-argument constructor. With the parameterless one,
        /// isHardcoded is false and the bounds come from the record instead.
        /// </summary>
        private readonly bool isHardcoded;
        private readonly float hardcodedMax;
        private readonly float hardcodedMin;
        public string ErrorId { get; set; } = RangeError;
        #endregion member fields

        #region constructors
        public RangeAttribute()
        {
            AddOne = false;
            CheckMetadata = false;
        }

        public RangeAttribute(float hardcodedMin, float hardcodedMax)
        {
            isHardcoded = true;
            this.hardcodedMin = hardcodedMin;
            this.hardcodedMax = hardcodedMax;
        }

        #endregion constructors
        #region properties
        /// <summary>
        /// Gets or sets the add one.
        /// </summary>
        /// <value>The add one.</value>
        public bool AddOne { get; set; }

        /// <summary>
        /// Gets or sets the check metadata.
        /// </summary>
        /// <value>The check metadata.</value>
        public bool CheckMetadata { get; set; }

        #endregion

        #region methods
        #region Implementation of IValidation

        public string Validate(Record record, string property)
        {
            
            float max;
            float min;
            bool validationRequired = true;

            if (isHardcoded)
            {
                max = hardcodedMax;
                min = hardcodedMin;
            }
            else
            {
                // Convert.ToSingle returns 0 for a null object, so a missing bound reads as 0. A
                // value that cannot convert makes the call throw.
                max = Convert.ToSingle(record.Value<object>(property, typeof(MaximumAttribute)));
                min = Convert.ToSingle(record.Value<object>(property, typeof(MinimumAttribute)));
            }

            if (CheckMetadata)
            {
                // Convert.ToBoolean of a null object is false. So when CheckMetadata is set and
                // this lookup yields null, Check returns an empty string without testing the
                // range.
                validationRequired = Convert.ToBoolean(record.Value<object>(property, typeof(MetadataAttribute)));
            } 

            var value = Convert.ToSingle(record.Value<object>(property));

            return Check(max, min, value, property, validationRequired);
        }
        #endregion Implementation of IValidation

            /// <summary>
            /// Bounds are inclusive. Equal bounds turn the test into an exact match using the
            /// NotEqual message. Otherwise a value outside min..max gets the ErrorId message, with
            /// name, value, min and max as format arguments.
            /// </summary>
            public string Check(float max, float min, float value, string name, bool validationRequired = true)
        {
            
                var returnString = string.Empty;
                if (validationRequired)
                {
                    if (min == max && value != min)
                    {
                        // AddOne shifts only the displayed numbers, not the comparison. With min
                        // 0, max 15 and value 16 the check fails and reports 17, 1 and 16.
                        var newmin = AddOne ? (min + 1) : min;
                        returnString = string.Format(NotEqual.Translate(), name.Translate(), newmin);
                    }
                    else if (value < min || value > max)
                    {
                        if(AddOne)
                        { 
                            returnString = string.Format(ErrorId.Translate(), name.Translate(), (value + 1), (min + 1), (max + 1));
                        }
                        else
                        {
                            returnString = string.Format(ErrorId.Translate(), name.Translate(), value, min, max);
                        }
                    }
                }
            return returnString;
         }

        /// <summary>
        /// Every range failure counts as an error.
        /// </summary>
        public ValidationSeverity Severity { get { return ValidationSeverity.Error;} }

        #endregion methods
    }

    public class ValidationAttribute : Attribute
    {
        /// <summary>
        /// Defaults to Production for backward compatibility
        /// </summary>
        public ValidationAttribute()
        {
            Where = ValidationIn.Production;
        }

        /// <summary>
        /// Gets or sets the where.
        /// </summary>
        /// <value>
        /// The where.
        /// </value>
        public ValidationIn Where { get; set; }
    }

    /// <summary>
    /// Base for attributes that point at another property by name. Resolve also finds its Maximum
    /// and Minimum subclasses, because a lookup by the ValueAttribute type matches derived
    /// attribute types too.
    /// </summary>
    public class ValueAttribute : Attribute, IMetaValue
    {
        public ValueAttribute()
        {
            IsStatic = false;
        }
        /// <summary>
        /// The name of another property on the object
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Defaults to false; Resolve only copies it to its out parameter.
        /// </summary>
        public bool IsStatic { get; set; }

        /// <summary>
        /// Resolves the specified property as a Guid Value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="property">The property.</param>
        /// <param name="source"></param>
        /// <param name="isStatic"></param>
        /// <returns></returns>
        public static Guid Resolve<T>(System.Linq.Expressions.Expression<Func<T>> property, Record source, out bool isStatic)
        {
            var newId = Guid.Empty;

            // isStatic is reset first so it stays false when the member has no ValueAttribute; in
            // that case Guid.Empty is returned.
            isStatic = false;

            // The expression body must be a member access, e.g. () => this.SomeProp, and only the
            // first matching attribute is used.
            var metaAttribute = (property.Body as System.Linq.Expressions.MemberExpression).Member.GetCustomAttributes(typeof (ValueAttribute), true).FirstOrDefault()as ValueAttribute;
            if (metaAttribute.IsNotNull())
            {
                isStatic = metaAttribute.IsStatic;
                var oldId = source.GetProperty(metaAttribute.Name);
                // Guards, through the precondition helper with an InvalidOperationException, that
                // the named property holds a Guid before it is unboxed.
                PreconditionExtensions.Throws<InvalidOperationException>(PreconditionExtensions.Not(oldId is Guid), "Resolve reference a value property that was not an id: " + property.Name);
                newId = (Guid)oldId;
            }
            return newId;
        }

    }
}
