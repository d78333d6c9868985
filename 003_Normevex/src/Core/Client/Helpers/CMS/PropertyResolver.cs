/*
 * Resolves a dotted property path against an object graph by reflection, and hands off to a
 * caller-supplied resolver where an object doesn't hold a property directly. ResolveCommand first
 * parses the path into a chain of Property nodes, one per dot-separated segment, each with an
 * optional unit after ';' and an optional bracketed element filter. GetMember then walks that
 * chain from the starting owner. Each segment is read from the object the previous one returned,
 * and a filtered segment takes the first element that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers.CMS
{
    public class PropertyResolver
    {
        /// <summary>
        /// Called with the current owner, a property name and its unit whenever a segment can't be
        /// read directly; its return value becomes that segment's result.
        /// </summary>
        public delegate Object Resolver(Object owner, String propertyName, String uom);

        public static object ResolveProperty(String input, Object ownerStart, Resolver resolveHigherOrder)
        {
            return GetMember(ResolveCommand(input), ownerStart, resolveHigherOrder);
        }
        /// <summary>
        /// One parsed path segment; SubProperty links to the next one, so a path becomes a singly
        /// linked chain ending in null.
        /// </summary>
        class Property
        {
            public String Name { get; set; }
            public bool IsArray { get; set; }
            public string ArrayMemberPropertyName { get; set; }
            public string ArrayMemberPropertyValue { get; set; }
            public Property SubProperty { get; set; }
            public String UOM { get; set; }
        }
        static Property ResolveCommand(String input)
        {
            // Splitting on every '.' means names and bracket values can't contain a dot:
            // "Items[Value=1.5]" becomes the two segments "Items[Value=1" and "5]".
            Queue<String> propertyInputs = new Queue<String>(GetPropertyComponents(input));

            String primaryProp = propertyInputs.Dequeue();
            Property result = CreateProperty(primaryProp);
            CreateProperties(result, propertyInputs);
            return result;
        }
        /// <summary>
        /// Recursively builds all the sub property references.
        /// </summary>
        /// <param name="running">This is the starting property or the previous instance of a property.  It is passed by
        /// reference, so all its reference values will be modified.</param>
        /// <param name="propertyInputs">This is the list of string version of the property. This will be an array
        /// split up by designation of ".".</param>
        static void CreateProperties(Property running, Queue<String> propertyInputs)
        {
            if (propertyInputs.Count > 0)
            {
                String nextInput = propertyInputs.Dequeue();
                Property subProp = CreateProperty(nextInput);
                running.SubProperty = subProp;
                CreateProperties(subProp, propertyInputs);
            }
        }
        static Property CreateProperty(String propertyInput)
        {
            Property result = new Property();
       
            // For "Temperature;uom=C" the text after the last ';' is "uom=C", and UOM becomes "C";
            // "Temperature;C" also gives "C". With no ';', UOM stays empty.
            String uom = (propertyInput.Contains(";")) ? propertyInput.Split(';').Last() : string.Empty;
            result.UOM = (uom == string.Empty) ? uom : uom.Split('=').Last();

            // A '[' marks a filtered segment: "Racks[Id=5]" gives Name "Racks", and the bracket
            // contents become the filter property and value.
            String arrayPropName = GetArrayMemberName(propertyInput);
            if (arrayPropName != string.Empty)
            {
                String arrayPropSpecs = propertyInput.GetEncompasedString('[', ']');
                Tuple<String, String> arrayPropertyAndValue = GetPropertyAndValue(arrayPropSpecs);
                result.Name = arrayPropName;
                result.IsArray = true;
                result.ArrayMemberPropertyName = arrayPropertyAndValue.Item1;
                result.ArrayMemberPropertyValue = arrayPropertyAndValue.Item2;
            }
            else
            {
                // Strips the ";uom=C" suffix, leaving "Temperature".
                result.Name = propertyInput.Replace(";" + uom, string.Empty);
                result.IsArray = false;
                result.ArrayMemberPropertyName = null;
                result.ArrayMemberPropertyValue = null;
            }
            return result;
        }
        static List<string> GetPropertyComponents(string str)
        {
            return str.Split('.').ToList();
        }
        /// <summary>
        /// "Id=5" and "Id-&gt;5" both give ("Id", "5"). With no separator, or with equal name and
        /// value, the value is null; with several separators, the first and last parts are kept.
        /// </summary>
        static Tuple<String, String> GetPropertyAndValue(String str)
        {
            str = str.Replace("->", "=");
            String[] vals = str.Split('=');
            if (vals.First() == vals.Last())
                return new Tuple<String, String>(vals.First(), null);
            return new Tuple<String, String>(vals.First(), vals.Last());
        }
        static String GetArrayMemberName(String str)
        {
            int openBracket = str.IndexOf('[');
            if (openBracket != -1)
            {
                return str.Substring(0, openBracket);
            }
            return String.Empty;
        }
        /// <summary>
        /// Dynamically invokes the property on the object with the property name.
        /// </summary>
        /// <param name="owner">The owner of the property.</param>
        /// <param name="property">The property details.</param>
        /// <param name="resolveHigherOrder">The resolver delegate to attempt higher order resolution if the entity does not directly contain the property value.</param>
        static object GetMember(Property property, Object owner, Resolver resolveHigherOrder)
        {
            // A null node marks the end of the path and stops the recursion.
            if (property.IsNull())
                return null;

            Object result = null;
            // For a filtered segment, the first element whose filter property, as text, equals the
            // filter value wins, and the rest of the path is resolved on that element inside the
            // loop.
            if (property.IsArray)
            {
                Object potentialArray = owner.TryGetProperty(property.Name);
                System.Collections.IEnumerable objs = potentialArray as System.Collections.IEnumerable;
                if (potentialArray.IsNull() || ! (potentialArray is System.Collections.IEnumerable))
                    return null;
                foreach (Object o in objs)
                {
                    Object arrayEntityProperty = o.TryGetProperty(property.ArrayMemberPropertyName);
                    if (arrayEntityProperty.IsNotNull())
                    {
                        if (arrayEntityProperty.ToString() == property.ArrayMemberPropertyValue)
                        {                          
                            // If the rest of the path yields null, the resolver gets the element
                            // plus the next segment's name and unit; with no further segments the
                            // element itself is the result.
                            Object subPropResult = GetMember(property.SubProperty, o, resolveHigherOrder);
                            if (subPropResult.IsNotNull()) { result = subPropResult; break; }
                            else if (property.SubProperty.IsNotNull()) { result = resolveHigherOrder(o, property.SubProperty.Name, property.SubProperty.UOM); break; }
                            else { result = o; break; }
                        }
                    }
                }
            }
            else if (property.Name == "Parent" || !owner.HasProperty(property.Name))
            {
                // "Parent" always goes to the resolver, as does any name the owner has no property
                // for.
                result = resolveHigherOrder(owner, property.Name, property.UOM);
            }
            else
            {
                result = owner.GetProperty(property.Name);
            }

            // Filtered segments already followed their sub-path inside the loop, so only plain
            // segments continue here, and only while the value so far is non-null.
            if (!property.IsArray && result.IsNotNull() && property.SubProperty.IsNotNull())
                result = GetMember(property.SubProperty, result, resolveHigherOrder);

            return result;
        }

    }
}
