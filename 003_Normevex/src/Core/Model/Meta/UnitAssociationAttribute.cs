using System;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Ties a float property to a unit. "from" is either the Id of a fixed unit or the name of the
    /// property holding the unit Id, read on the record itself or, with Source, on the record held
    /// by that property. Default data holds such values in the base unit; Convert turns them into
    /// the associated unit. A property with IsConfigReadOnly is never converted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UnitAssociationAttribute : Attribute
    {
        public UnitAssociationAttribute(string from)
        {
            From = from;
        }

        public string From { get; }

        /// <summary>
        /// The property holding the record that carries the unit property.
        /// </summary>
        public string Source { get; set; }

        public bool IsConfigReadOnly { get; set; }

        /// <summary>
        /// The associated unit, looked up in the record's store; null when it cannot be found.
        /// </summary>
        public Unit GetUnit(Record record)
        {
            Guid unitId;
            if (!Guid.TryParse(From, out unitId))
            {
                var holder = Source.IsNotNullOrEmpty() ? record.GetProperty(Source) as Record : record;
                var value = holder?.GetProperty(From);
                if (!(value is Guid))
                {
                    return null;
                }

                unitId = (Guid)value;
            }

            return unitId == Guid.Empty ? null : record.Store?.Single(new Unit { Id = unitId });
        }

        public float Convert(Record record, float value)
        {
            var unit = GetUnit(record);
            return unit == null || unit.IsBaseUnit() ? value : unit.ConvertBack(value);
        }
    }
}
