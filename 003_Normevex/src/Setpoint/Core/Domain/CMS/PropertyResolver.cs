/*
 * Resolves a dotted path expression against an object graph and returns the value at the end of
 * the path, or null. Parsing comes first: the input is split on '.' and each segment becomes a
 * Property linked to the next through SubProperty. GetMember then walks that chain, reading
 * properties by name from each owner in turn. A segment written as "Name[Member->Value]" selects
 * the first item of a collection whose Member property prints as Value. A segment named "Parent",
 * or one the owner lacks, is handed to the caller's Resolver along with any ";key=unit" suffix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;

namespace Setpoint.Core.Domain.CMS
{
    public static class PropertyResolver
    {
        public delegate object Resolver(object owner, string propertyName, string uom);

        private class Property
        {
            public string Name { get; set; }
            public bool IsArray { get; set; }
            public string ArrayMemberPropertyName { get; set; }
            public string ArrayMemberPropertyValue { get; set; }
            public Property SubProperty { get; set; }
            public string UOM { get; set; }
        }

        private static readonly string[] SplitMarker = { "->" };

        public static object ResolveProperty(string input, object ownerStart, Resolver resolveHigherOrder)
        {
            return GetMember(ResolveCommand(input), ownerStart, resolveHigherOrder);
        }

        private static Property ResolveCommand(string input)
        {
            // "A.B;u=rpm" gives the queue "A", "B;u=rpm". An empty input still yields one segment
            // with an empty name.
            var properties = new Queue<string>(GetPropertyComponents(input));
            var returnProperty = CreateProperty(properties.Dequeue());
            CreateProperties(returnProperty, properties);

            return returnProperty;
        }

        private static object GetMember(Property property, object owner, Resolver resolveHigherOrder)
        {
            // Passing the SubProperty of the last segment, which is null, ends the recursion.
            if (property.IsNull()) return null;

            object member = null;

            if (property.IsArray)
            {
                // A missing property or a value that is not IEnumerable ends the whole lookup with
                // null.
                var list = owner.TryGetProperty(property.Name) as IEnumerable;
                if (list == null) return null;

                foreach (var item in list)
                {
                    var subOwner = item.TryGetProperty(property.ArrayMemberPropertyName);
                    // Items are compared by string form, so a Value given as "5" matches an int
                    // property of 5.
                    if (subOwner.IsNotNull() && subOwner.ToString() == property.ArrayMemberPropertyValue)
                    {
                        // Fallbacks apply in order for the first matching item. The rest of the
                        // path is tried on it first. Then the caller resolves the next segment on
                        // it, one level only. With no further segments, the item itself is
                        // returned.
                        var tempMember = GetMember(property.SubProperty, item, resolveHigherOrder);
                        if (tempMember.IsNotNull())
                        {
                            member = tempMember;
                            break;
                        }

                        if (property.SubProperty.IsNotNull())
                        {
                            member = resolveHigherOrder(item, property.SubProperty.Name, property.SubProperty.UOM);
                            break;
                        }

                        member = item;
                        break;
                    }
                }
            }
            else if (property.Name == "Parent" || !owner.HasProperty(property.Name))
            {
                member = resolveHigherOrder(owner, property.Name, property.UOM);
            }
            else
            {
                member = owner.GetProperty(property.Name);
            }

            // Array segments are excluded here because their rest of path was already followed
            // inside the loop. A null member stops the walk and returns null.
            if (!property.IsArray && member.IsNotNull() && property.SubProperty.IsNotNull())
            {
                member = GetMember(property.SubProperty, member, resolveHigherOrder);
            }

            return member;
        }

        private static void CreateProperties(Property running, Queue<string> propertyInputs)
        {
            while (propertyInputs.Count > 0)
            {
                var nextProperty = CreateProperty(propertyInputs.Dequeue());

                // Each new segment is attached below the previous one, so the queue order becomes
                // the chain order.
                running.SubProperty = nextProperty;
                running = nextProperty;
            }
        }

        private static Property CreateProperty(string propertyInput)
        {
            // For "Speed;unit=rpm", uom is "unit=rpm" and UOM becomes "rpm". Without '=', the
            // whole suffix is used.
            var uom = propertyInput.Contains(";") ? propertyInput.Split(';').Last() : String.Empty;
            var returnProperty = new Property
            {
                UOM = (uom == String.Empty) ? uom : uom.Split('=').Last()
            };

            var arrayMemberName = GetArrayMemberName(propertyInput);
            if (arrayMemberName != String.Empty)
            {
                string property;
                string propertyValue;

                // The bracket text is split on "->": "Id->5" gives the member name "Id" and the
                // value "5".
                GetPropertyAndValue(propertyInput.GetEncompassedString('[', ']'), out property, out propertyValue);
                returnProperty.Name = arrayMemberName;
                returnProperty.IsArray = true;
                returnProperty.ArrayMemberPropertyName = property;
                returnProperty.ArrayMemberPropertyValue = propertyValue;
            }
            else
            {
                // Removes the raw ";unit=rpm" suffix, leaving "Speed" as the name.
                returnProperty.Name = propertyInput.Replace(";" + uom, String.Empty);
                returnProperty.IsArray = false;
                returnProperty.ArrayMemberPropertyName = null;
                returnProperty.ArrayMemberPropertyValue = null;
            }

            return returnProperty;
        }

        private static string[] GetPropertyComponents(string str)
        {
            return str.Split('.');
        }

        private static void GetPropertyAndValue(string str, out string property, out string propertyValue)
        {
            var propertyProperties = str.Split(SplitMarker, StringSplitOptions.None);

            property = propertyProperties[0];
            // With no "->", the value is null, and the string comparison in GetMember then never
            // matches any item.
            propertyValue = (propertyProperties.Length > 1) ? propertyProperties[1] : null;
        }

        private static string GetArrayMemberName(string str)
        {
            var index = str.IndexOf('[');
            if (index != -1)
            {
                // For "Points[Id->5]", this returns "Points". An empty result means the segment is
                // not a collection selector.
                return str.Substring(0, index);
            }

            return String.Empty;
        }
    }
}
