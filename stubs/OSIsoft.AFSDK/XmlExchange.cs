// Stand-in for the PI AF SDK XML import/export (PISystem.ImportXml / ExportXml): a plain XML form
// of this stand-in's own, read and written by the same code. Written from the project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace OSIsoft.AF
{
    /// <summary>
    /// The XML form. Every property is a child element holding text; the root may have any name.
    /// Import reads the root's children (and the children of any AFDatabase or UOMDatabase
    /// wrapper element inside it):
    /// <code>
    /// &lt;AF&gt;
    ///   &lt;ExtendedProperty&gt;&lt;Name&gt;Setpoint.Version&lt;/Name&gt;&lt;Type&gt;Int32&lt;/Type&gt;&lt;Value&gt;18&lt;/Value&gt;&lt;/ExtendedProperty&gt;
    ///   &lt;AFElementCategory&gt;&lt;Name&gt;...&lt;/Name&gt;&lt;Description/&gt;&lt;/AFElementCategory&gt;
    ///   &lt;AFAttributeCategory&gt;&lt;Name&gt;...&lt;/Name&gt;&lt;/AFAttributeCategory&gt;
    ///   &lt;AFEnumerationSet&gt;&lt;Name/&gt;&lt;Description/&gt;
    ///     &lt;AFEnumerationValue&gt;&lt;Name/&gt;&lt;Value&gt;0&lt;/Value&gt;&lt;Description/&gt;&lt;/AFEnumerationValue&gt; ...
    ///   &lt;/AFEnumerationSet&gt;
    ///   &lt;UOMClass&gt;&lt;Name/&gt;&lt;CanonicalUOM/&gt;&lt;CanonicalAbbreviation/&gt;
    ///     &lt;UOM&gt;&lt;Name/&gt;&lt;Abbreviation/&gt;&lt;RefUOM/&gt;&lt;RefFactor&gt;1&lt;/RefFactor&gt;&lt;RefOffset&gt;0&lt;/RefOffset&gt;
    ///          &lt;RefFormulaFrom/&gt;&lt;RefFormulaTo/&gt;&lt;/UOM&gt; ...
    ///   &lt;/UOMClass&gt;
    ///   &lt;AFElementTemplate&gt;&lt;Name/&gt;&lt;Description/&gt;&lt;BaseTemplate/&gt;&lt;NamingPattern/&gt;
    ///     &lt;InstanceType&gt;Element|EventFrame&lt;/InstanceType&gt;&lt;AllowElementToExtend&gt;true&lt;/AllowElementToExtend&gt;
    ///     &lt;DefaultAttribute/&gt;&lt;Category&gt;name&lt;/Category&gt; ...
    ///     &lt;AFAttributeTemplate&gt;&lt;Name/&gt;&lt;Description/&gt;&lt;Type&gt;Double&lt;/Type&gt;&lt;TypeQualifier/&gt;&lt;Value/&gt;
    ///       &lt;DefaultUOM/&gt;&lt;IsHidden/&gt;&lt;IsConfigurationItem/&gt;&lt;DataReference&gt;PI Point&lt;/DataReference&gt;
    ///       &lt;ConfigString/&gt;&lt;Category/&gt; ... nested &lt;AFAttributeTemplate&gt; ...
    ///     &lt;/AFAttributeTemplate&gt; ...
    ///   &lt;/AFElementTemplate&gt;
    ///   &lt;AFElement&gt;&lt;Name/&gt;&lt;Description/&gt;&lt;Template/&gt;&lt;Category/&gt; &lt;ExtendedProperty/&gt; ...
    ///     &lt;AFAttribute&gt;&lt;Name/&gt;&lt;Type/&gt;&lt;Value/&gt;&lt;DefaultUOM/&gt;&lt;DataReference/&gt;&lt;ConfigString/&gt;&lt;/AFAttribute&gt; ...
    ///     nested &lt;AFElement&gt; ...
    ///   &lt;/AFElement&gt;
    /// &lt;/AF&gt;
    /// </code>
    /// Type is one of Double, Single, Int16, Int32, Int64, Boolean, String, DateTime, Guid,
    /// EnumerationValue (TypeQualifier names the enumeration set; Value is a name or number),
    /// File or Object. DefaultUOM is a unit name or abbreviation. Booleans are true/false.
    /// Categories, enumeration sets, units and templates are matched by name; with AllowUpdate an
    /// existing one is updated, with AllowCreate a missing one is created.
    /// </summary>
    internal static class XmlExchange
    {
        private static string Text(XElement e, string name) => e.Element(name)?.Value?.Trim() ?? string.Empty;

        private static bool Flag(XElement e, string name, bool fallback)
        {
            var text = Text(e, name);
            return text.Length == 0 ? fallback : text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static double Number(XElement e, string name, double fallback)
        {
            return double.TryParse(Text(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        }

        private sealed class Context
        {
            public PISystem System;
            public AFDatabase Database;
            public PIImportMode Mode;
            public int Count;

            public bool Create => (Mode & PIImportMode.AllowCreate) != 0 || Mode == PIImportMode.None;

            public bool Update => (Mode & PIImportMode.AllowUpdate) != 0 || Mode == PIImportMode.None;
        }

        public static int Import(PISystem system, object container, PIImportMode mode, string file)
        {
            var document = XDocument.Load(file);
            lock (InMemoryServer.Lock)
            {
                var context = new Context { System = system, Database = container as AFDatabase, Mode = mode };
                var items = Flatten(document.Root).ToList();

                foreach (var e in items)
                {
                    switch (e.Name.LocalName)
                    {
                        case "UOMClass": ImportUomClass(context, e); break;
                    }
                }

                if (context.Database == null)
                {
                    return context.Count;
                }

                foreach (var e in items)
                {
                    switch (e.Name.LocalName)
                    {
                        case "ExtendedProperty": ImportExtendedProperty(context, context.Database.ExtendedProperties, e); break;
                        case "AFElementCategory": ImportCategory(context, context.Database.ElementCategories, e); break;
                        case "AFAttributeCategory": ImportCategory(context, context.Database.AttributeCategories, e); break;
                        case "AFTableCategory": ImportCategory(context, context.Database.TableCategories, e); break;
                        case "AFEnumerationSet": ImportEnumerationSet(context, e); break;
                    }
                }

                var templates = items.Where(e => e.Name.LocalName == "AFElementTemplate").ToList();
                foreach (var e in templates)
                {
                    ImportTemplate(context, e);
                }

                // Base templates are linked once every template exists.
                foreach (var e in templates)
                {
                    var template = context.Database.ElementTemplates[Text(e, "Name")];
                    var baseName = Text(e, "BaseTemplate");
                    if (template != null && baseName.Length > 0)
                    {
                        template.BaseTemplate = context.Database.ElementTemplates[baseName];
                    }
                }

                foreach (var e in items.Where(e => e.Name.LocalName == "AFElement"))
                {
                    ImportElement(context, context.Database.Elements, e);
                }

                return context.Count;
            }
        }

        private static IEnumerable<XElement> Flatten(XElement root)
        {
            foreach (var child in root.Elements())
            {
                if (child.Name.LocalName == "AFDatabase" || child.Name.LocalName == "UOMDatabase")
                {
                    foreach (var inner in Flatten(child))
                    {
                        yield return inner;
                    }
                }
                else
                {
                    yield return child;
                }
            }
        }

        private static void ImportExtendedProperty(Context context, IDictionary<string, object> properties, XElement e)
        {
            var name = Text(e, "Name");
            if (name.Length == 0)
            {
                return;
            }

            var exists = properties.ContainsKey(name);
            if ((exists && !context.Update) || (!exists && !context.Create))
            {
                return;
            }

            properties[name] = ParseValue(context, TypeFromName(Text(e, "Type")), string.Empty, Text(e, "Value"));
            context.Count++;
        }

        private static void ImportCategory(Context context, AFCategories categories, XElement e)
        {
            var name = Text(e, "Name");
            if (name.Length == 0)
            {
                return;
            }

            var category = categories[name];
            if (category == null)
            {
                if (!context.Create)
                {
                    return;
                }

                category = categories.Add(name);
            }
            else if (!context.Update)
            {
                return;
            }

            category.Description = Text(e, "Description");
            context.Count++;
        }

        private static void ImportEnumerationSet(Context context, XElement e)
        {
            var name = Text(e, "Name");
            var set = context.Database.EnumerationSets[name];
            if (set == null)
            {
                if (!context.Create)
                {
                    return;
                }

                set = context.Database.EnumerationSets.Add(name);
            }
            else if (!context.Update)
            {
                return;
            }

            set.Description = Text(e, "Description");
            var next = 0;
            foreach (var v in e.Elements("AFEnumerationValue"))
            {
                var number = (int)Number(v, "Value", next);
                var value = set.Add(Text(v, "Name"), number);
                value.Description = Text(v, "Description");
                next = number + 1;
            }

            context.Count++;
        }

        private static void ImportUomClass(Context context, XElement e)
        {
            var uoms = context.System.UOMDatabase;
            var name = Text(e, "Name");
            var uomClass = uoms.UOMClasses[name];
            if (uomClass == null)
            {
                if (!context.Create)
                {
                    return;
                }

                var canonical = Text(e, "CanonicalUOM");
                var abbreviation = Text(e, "CanonicalAbbreviation");
                uomClass = uoms.UOMClasses.Add(name, canonical.Length > 0 ? canonical : name, abbreviation.Length > 0 ? abbreviation : canonical);
                context.Count++;
            }

            foreach (var u in e.Elements("UOM"))
            {
                var uomName = Text(u, "Name");
                var abbreviation = Text(u, "Abbreviation");
                var refName = Text(u, "RefUOM");
                var refUom = refName.Length > 0 ? uomClass.UOMs[refName] : uomClass.CanonicalUOM;
                var uom = uomClass.Units.FirstOrDefault(x => string.Equals(x.Name, uomName, StringComparison.OrdinalIgnoreCase));
                if (uom == null)
                {
                    if (!context.Create)
                    {
                        continue;
                    }

                    uom = uomClass.UOMs.Add(uomName, abbreviation.Length > 0 ? abbreviation : uomName, refUom, Number(u, "RefFactor", 1), Number(u, "RefOffset", 0));
                }
                else if (context.Update && uom != uomClass.CanonicalUOM)
                {
                    uom.SetReference(refUom, Number(u, "RefFactor", 1), Number(u, "RefOffset", 0));
                }

                var from = Text(u, "RefFormulaFrom");
                var to = Text(u, "RefFormulaTo");
                if (from.Length > 0 || to.Length > 0)
                {
                    uom.UpdateFormula(refUom, from, to);
                }

                context.Count++;
            }
        }

        private static void ImportTemplate(Context context, XElement e)
        {
            var name = Text(e, "Name");
            var template = context.Database.ElementTemplates[name];
            if (template == null)
            {
                if (!context.Create)
                {
                    return;
                }

                template = context.Database.ElementTemplates.Add(name);
            }
            else if (!context.Update)
            {
                return;
            }

            template.Description = Text(e, "Description");
            template.NamingPattern = Text(e, "NamingPattern");
            template.AllowElementToExtend = Flag(e, "AllowElementToExtend", true);
            template.DefaultAttributeName = Text(e, "DefaultAttribute");
            template.InstanceType = Text(e, "InstanceType").IndexOf("EventFrame", StringComparison.OrdinalIgnoreCase) >= 0 ? typeof(EventFrame.AFEventFrame) : typeof(AFElement);
            foreach (var c in e.Elements("Category"))
            {
                var category = context.Database.ElementCategories.Add(c.Value.Trim());
                if (!template.Categories.Contains(category.Name))
                {
                    template.Categories.Add(category);
                }
            }

            foreach (var a in e.Elements("AFAttributeTemplate"))
            {
                ImportAttributeTemplate(context, template.AttributeTemplates, a);
            }

            context.Count++;
        }

        private static void ImportAttributeTemplate(Context context, AFAttributeTemplates templates, XElement e)
        {
            var name = Text(e, "Name");
            var template = templates[name] ?? templates.Add(name);
            template.Description = Text(e, "Description");
            template.Type = TypeFromName(Text(e, "Type"));
            template.TypeQualifier = Qualifier(context, template.Type, Text(e, "TypeQualifier"));
            template.DefaultUOM = Uom(context, Text(e, "DefaultUOM"));
            template.IsHidden = Flag(e, "IsHidden", false);
            template.IsConfigurationItem = Flag(e, "IsConfigurationItem", false);
            var valueText = e.Element("Value")?.Value;
            template.DefaultValue = valueText == null ? null : ParseValue(context, template.Type, Text(e, "TypeQualifier"), valueText.Trim());
            var plugIn = Text(e, "DataReference");
            template.DataReferencePlugIn = plugIn.Length == 0 ? null : context.System.DataReferencePlugIns.FirstOrDefault(p => string.Equals(p.Name, plugIn, StringComparison.OrdinalIgnoreCase));
            template.ConfigString = Text(e, "ConfigString");
            foreach (var c in e.Elements("Category"))
            {
                var category = context.Database.AttributeCategories.Add(c.Value.Trim());
                if (!template.Categories.Contains(category.Name))
                {
                    template.Categories.Add(category);
                }
            }

            foreach (var child in e.Elements("AFAttributeTemplate"))
            {
                ImportAttributeTemplate(context, template.AttributeTemplates, child);
            }
        }

        private static void ImportElement(Context context, AFElements parent, XElement e)
        {
            var name = Text(e, "Name");
            var element = parent[name];
            var template = context.Database.ElementTemplates[Text(e, "Template")];
            if (element == null)
            {
                if (!context.Create)
                {
                    return;
                }

                element = parent.Add(name, template);
            }
            else if (!context.Update)
            {
                return;
            }
            else if (template != null && element.Template != template)
            {
                element.Template = template;
            }

            element.Description = Text(e, "Description");
            foreach (var c in e.Elements("Category"))
            {
                var category = context.Database.ElementCategories.Add(c.Value.Trim());
                if (!element.Categories.Contains(category.Name))
                {
                    element.Categories.Add(category);
                }
            }

            foreach (var p in e.Elements("ExtendedProperty"))
            {
                ImportExtendedProperty(context, element.ExtendedProperties, p);
            }

            foreach (var a in e.Elements("AFAttribute"))
            {
                var attribute = element.Attributes[Text(a, "Name")] ?? element.Attributes.Add(Text(a, "Name"));
                if (a.Element("Type") != null)
                {
                    attribute.Type = TypeFromName(Text(a, "Type"));
                }

                if (a.Element("DefaultUOM") != null)
                {
                    attribute.DefaultUOM = Uom(context, Text(a, "DefaultUOM"));
                }

                var plugIn = Text(a, "DataReference");
                if (plugIn.Length > 0)
                {
                    attribute.DataReferencePlugIn = context.System.DataReferencePlugIns.FirstOrDefault(x => string.Equals(x.Name, plugIn, StringComparison.OrdinalIgnoreCase));
                    attribute.ConfigString = Text(a, "ConfigString");
                }

                var valueText = a.Element("Value")?.Value;
                if (valueText != null)
                {
                    attribute.SetValue(new AFValue(ParseValue(context, attribute.Type, Text(a, "TypeQualifier"), valueText.Trim())));
                }
            }

            foreach (var child in e.Elements("AFElement"))
            {
                ImportElement(context, element.Elements, child);
            }

            context.Count++;
        }

        private static UOM Uom(Context context, string name)
        {
            return name.Length == 0 ? null : context.System.UOMDatabase.UOMs[name];
        }

        private static object Qualifier(Context context, Type type, string qualifier)
        {
            if (qualifier.Length == 0)
            {
                return null;
            }

            if (type == typeof(AFEnumerationValue))
            {
                return (object)context.Database.EnumerationSets[qualifier] ?? qualifier;
            }

            return qualifier;
        }

        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "Double", typeof(double) },
            { "Single", typeof(float) },
            { "Int16", typeof(short) },
            { "Int32", typeof(int) },
            { "Int64", typeof(long) },
            { "Boolean", typeof(bool) },
            { "String", typeof(string) },
            { "DateTime", typeof(DateTime) },
            { "Guid", typeof(Guid) },
            { "EnumerationValue", typeof(AFEnumerationValue) },
            { "AFEnumerationValue", typeof(AFEnumerationValue) },
            { "File", typeof(AFFile) },
            { "AFFile", typeof(AFFile) },
            { "Element", typeof(AFElement) },
            { "AFElement", typeof(AFElement) },
            { "Object", typeof(object) },
        };

        private static Type TypeFromName(string name)
        {
            return Types.TryGetValue(name ?? string.Empty, out var type) ? type : typeof(object);
        }

        private static string TypeName(Type type)
        {
            return Types.Where(p => p.Value == type).Select(p => p.Key).FirstOrDefault() ?? "Object";
        }

        private static object ParseValue(Context context, Type type, string qualifier, string text)
        {
            var invariant = CultureInfo.InvariantCulture;
            // An empty value is the type's default (0, false, no element), as in AF.
            if (text.Length == 0 && type != typeof(string) && type != typeof(object))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            try
            {
                if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, invariant);
                if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, invariant);
                if (type == typeof(short)) return short.Parse(text, invariant);
                if (type == typeof(int)) return int.Parse(text, invariant);
                if (type == typeof(long)) return long.Parse(text, invariant);
                if (type == typeof(bool)) return text == "1" || bool.Parse(text);
                if (type == typeof(DateTime)) return new AFTime(text).UtcTime;
                if (type == typeof(Guid)) return Guid.Parse(text);
                if (type == typeof(AFEnumerationValue))
                {
                    var set = context.Database?.EnumerationSets[qualifier];
                    if (set != null)
                    {
                        return set[text] ?? (int.TryParse(text, out var n) ? set.FirstOrDefault(v => v.Value == n) : null);
                    }

                    return new AFEnumerationValue(text, 0);
                }
            }
            catch (FormatException)
            {
                return text;
            }

            return text;
        }

        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case AFEnumerationValue e: return e.Name;
                case AFElement e: return e.GetPath();
                case AFFile f: return f.Name;
                case DateTime d: return d.ToString("O", CultureInfo.InvariantCulture);
                case AFTime t: return t.UtcTime.ToString("O", CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static void Export(PISystem system, object container, PIExportMode mode, string file)
        {
            XElement root;
            lock (InMemoryServer.Lock)
            {
                if (container is UOMDatabase uoms)
                {
                    root = new XElement("AF", new XElement("UOMDatabase", uoms.UOMClasses.Select(ExportUomClass)));
                }
                else if (container is AFDatabase db)
                {
                    root = new XElement("AF", ExportDatabase(db));
                    if ((mode & PIExportMode.IncludeUOMDatabase) != 0)
                    {
                        root.Add(new XElement("UOMDatabase", system.UOMDatabase.UOMClasses.Select(ExportUomClass)));
                    }
                }
                else
                {
                    throw new ArgumentException("Only a database or the UOM database can be exported.", nameof(container));
                }
            }

            new XDocument(root).Save(file);
        }

        private static XElement ExportDatabase(AFDatabase db)
        {
            return new XElement(
                "AFDatabase",
                new XElement("Name", db.Name),
                new XElement("Description", db.Description),
                db.ExtendedProperties.Select(ExportProperty),
                db.ElementCategories.Select(c => new XElement("AFElementCategory", new XElement("Name", c.Name), new XElement("Description", c.Description))),
                db.AttributeCategories.Select(c => new XElement("AFAttributeCategory", new XElement("Name", c.Name), new XElement("Description", c.Description))),
                db.EnumerationSets.Select(s => new XElement(
                    "AFEnumerationSet",
                    new XElement("Name", s.Name),
                    new XElement("Description", s.Description),
                    s.Select(v => new XElement("AFEnumerationValue", new XElement("Name", v.Name), new XElement("Value", v.Value), new XElement("Description", v.Description))))),
                db.ElementTemplates.Select(t => new XElement(
                    "AFElementTemplate",
                    new XElement("Name", t.Name),
                    new XElement("Description", t.Description),
                    new XElement("BaseTemplate", t.BaseTemplate?.Name ?? string.Empty),
                    new XElement("NamingPattern", t.NamingPattern ?? string.Empty),
                    new XElement("InstanceType", t.InstanceType == typeof(EventFrame.AFEventFrame) ? "EventFrame" : "Element"),
                    new XElement("AllowElementToExtend", t.AllowElementToExtend ? "true" : "false"),
                    new XElement("DefaultAttribute", t.DefaultAttributeName ?? string.Empty),
                    t.Categories.Select(c => new XElement("Category", c.Name)),
                    t.AttributeTemplates.Select(ExportAttributeTemplate))),
                db.Elements.Select(ExportElement));
        }

        private static XElement ExportProperty(KeyValuePair<string, object> p)
        {
            return new XElement("ExtendedProperty", new XElement("Name", p.Key), new XElement("Type", TypeName(p.Value?.GetType())), new XElement("Value", FormatValue(p.Value)));
        }

        private static XElement ExportAttributeTemplate(AFAttributeTemplate t)
        {
            return new XElement(
                "AFAttributeTemplate",
                new XElement("Name", t.Name),
                new XElement("Description", t.Description),
                new XElement("Type", TypeName(t.Type)),
                new XElement("TypeQualifier", t.TypeQualifier is AFObject o ? o.Name : Convert.ToString(t.TypeQualifier, CultureInfo.InvariantCulture) ?? string.Empty),
                t.DefaultValue == null ? null : new XElement("Value", FormatValue(t.DefaultValue)),
                new XElement("DefaultUOM", t.DefaultUOM?.Name ?? string.Empty),
                new XElement("IsHidden", t.IsHidden ? "true" : "false"),
                new XElement("IsConfigurationItem", t.IsConfigurationItem ? "true" : "false"),
                new XElement("DataReference", t.DataReferencePlugIn?.Name ?? string.Empty),
                new XElement("ConfigString", t.ConfigString ?? string.Empty),
                t.Categories.Select(c => new XElement("Category", c.Name)),
                t.AttributeTemplates.Select(ExportAttributeTemplate));
        }

        private static XElement ExportElement(AFElement e)
        {
            return new XElement(
                "AFElement",
                new XElement("Name", e.Name),
                new XElement("Description", e.Description),
                new XElement("Template", e.Template?.Name ?? string.Empty),
                e.Categories.Select(c => new XElement("Category", c.Name)),
                e.ExtendedProperties.Select(ExportProperty),
                e.Attributes.Select(a => new XElement(
                    "AFAttribute",
                    new XElement("Name", a.Name),
                    new XElement("Type", TypeName(a.Type)),
                    new XElement("DefaultUOM", a.DefaultUOM?.Name ?? string.Empty),
                    new XElement("DataReference", a.DataReferencePlugIn?.Name ?? string.Empty),
                    new XElement("ConfigString", a.ConfigString),
                    a.DataReferencePlugIn == null ? new XElement("Value", FormatValue(a.GetValue().Value)) : null)),
                e.Elements.Where(c => c.Parent == e).Select(ExportElement));
        }

        private static XElement ExportUomClass(UOMClass c)
        {
            return new XElement(
                "UOMClass",
                new XElement("Name", c.Name),
                new XElement("CanonicalUOM", c.CanonicalUOM?.Name ?? string.Empty),
                new XElement("CanonicalAbbreviation", c.CanonicalUOM?.Abbreviation ?? string.Empty),
                c.Units.Where(u => u != c.CanonicalUOM).Select(u => new XElement(
                    "UOM",
                    new XElement("Name", u.Name),
                    new XElement("Abbreviation", u.Abbreviation),
                    new XElement("RefUOM", u.RefUOM?.Name ?? string.Empty),
                    new XElement("RefFactor", u.RefFactor.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("RefOffset", u.RefOffset.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("RefFormulaFrom", u.RefFormulaFrom),
                    new XElement("RefFormulaTo", u.RefFormulaTo))));
        }
    }
}
