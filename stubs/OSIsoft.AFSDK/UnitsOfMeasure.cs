// Stand-in for the PI AF SDK units-of-measure namespace (OSIsoft.AF.UnitsOfMeasure): a UOM
// database of classes and units with factor/offset (or simple formula) conversions.
// Only the members this project calls. Written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OSIsoft.AF.UnitsOfMeasure
{
    /// <summary>The unit classes and units of one system.</summary>
    public class UOMDatabase : AFObject
    {
        private readonly PISystem system;

        internal UOMDatabase(PISystem system)
            : base("UOMDatabase")
        {
            this.system = system;
            UOMClasses = new UOMClasses(this);
            UOMs = new UOMs(this, null);
        }

        internal override PISystem GetSystem() => system;

        public override AFDatabase Database => null;

        internal override AFObject PathParent => system;

        public UOMClasses UOMClasses { get; }

        /// <summary>Every unit of every class.</summary>
        public UOMs UOMs { get; }
    }

    /// <summary>The unit classes, found by name.</summary>
    public class UOMClasses : AFCollection<UOMClass>
    {
        private readonly UOMDatabase database;

        internal UOMClasses(UOMDatabase database)
        {
            this.database = database;
        }

        /// <summary>Creates a class together with its canonical unit.</summary>
        public UOMClass Add(string name, string canonicalUOMName, string canonicalUOMAbbreviation)
        {
            lock (InMemoryServer.Lock)
            {
                if (this[name] != null)
                {
                    throw new InvalidOperationException("A UOM class named '" + name + "' already exists.");
                }

                var uomClass = new UOMClass(name, database);
                Add(uomClass);
                uomClass.CanonicalUOM = uomClass.UOMs.AddCanonical(canonicalUOMName, canonicalUOMAbbreviation);
                return uomClass;
            }
        }
    }

    /// <summary>A class of units that convert into each other (length, pressure...).</summary>
    public class UOMClass : AFObject
    {
        private readonly UOMDatabase database;

        internal UOMClass(string name, UOMDatabase database)
            : base(name)
        {
            this.database = database;
            UOMs = new UOMs(database, this);
        }

        public UOMDatabase UOMDatabase => database;

        internal override PISystem GetSystem() => database.PISystem;

        public override AFDatabase Database => null;

        internal override AFObject PathParent => database;

        public UOM CanonicalUOM { get; internal set; }

        public UOMs UOMs { get; }

        internal List<UOM> Units { get; } = new List<UOM>();
    }

    /// <summary>Units found by name or abbreviation (case-insensitive).</summary>
    public class UOMs : IEnumerable<UOM>
    {
        private readonly UOMDatabase database;
        private readonly UOMClass owner;

        internal UOMs(UOMDatabase database, UOMClass owner)
        {
            this.database = database;
            this.owner = owner;
        }

        private IEnumerable<UOM> All => owner != null ? owner.Units : database.UOMClasses.SelectMany(c => c.Units);

        public UOM this[string nameOrAbbreviation]
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    var all = All.ToList();
                    return all.FirstOrDefault(u => string.Equals(u.Abbreviation, nameOrAbbreviation, StringComparison.Ordinal))
                        ?? all.FirstOrDefault(u => string.Equals(u.Name, nameOrAbbreviation, StringComparison.OrdinalIgnoreCase))
                        ?? all.FirstOrDefault(u => string.Equals(u.Abbreviation, nameOrAbbreviation, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        public int Count
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return All.Count();
                }
            }
        }

        internal UOM AddCanonical(string name, string abbreviation)
        {
            var uom = new UOM(name, abbreviation, owner, null, 1, 0);
            owner.Units.Add(uom);
            return uom;
        }

        /// <summary>Adds a unit defined against a reference unit: value in ref = value * factor + offset.</summary>
        public UOM Add(string name, string abbreviation, UOM refUOM, double refFactor, double refOffset)
        {
            if (owner == null)
            {
                throw new InvalidOperationException("Add units through their class.");
            }

            lock (InMemoryServer.Lock)
            {
                if (owner.Units.Any(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Abbreviation, abbreviation, StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException("The UOM '" + name + "' already exists.");
                }

                var uom = new UOM(name, abbreviation, owner, refUOM ?? owner.CanonicalUOM, refFactor, refOffset);
                owner.Units.Add(uom);
                return uom;
            }
        }

        public IEnumerator<UOM> GetEnumerator()
        {
            lock (InMemoryServer.Lock)
            {
                return All.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A unit. Its value converts to its reference unit as value * RefFactor + RefOffset, or, when
    /// formulas are set, through the formula written in terms of the source unit's abbreviation.
    /// </summary>
    public class UOM : AFObject
    {
        internal UOM(string name, string abbreviation, UOMClass uomClass, UOM refUOM, double refFactor, double refOffset)
            : base(name)
        {
            Abbreviation = abbreviation ?? name;
            Class = uomClass;
            RefUOM = refUOM;
            RefFactor = refFactor;
            RefOffset = refOffset;
        }

        public string Abbreviation { get; set; }

        public UOMClass Class { get; }

        internal override PISystem GetSystem() => Class?.PISystem;

        public override AFDatabase Database => null;

        internal override AFObject PathParent => Class;

        public UOM RefUOM { get; private set; }

        public double RefFactor { get; private set; }

        public double RefOffset { get; private set; }

        public string RefFormulaFrom { get; private set; } = string.Empty;

        public string RefFormulaTo { get; private set; } = string.Empty;

        /// <summary>Factor to the class's canonical unit (0 when the unit converts by formula).</summary>
        public double Factor
        {
            get
            {
                double factor = 1;
                for (var u = this; u != null && u.RefUOM != null; u = u.RefUOM)
                {
                    if (!string.IsNullOrEmpty(u.RefFormulaFrom) || !string.IsNullOrEmpty(u.RefFormulaTo))
                    {
                        return 0;
                    }

                    factor *= u.RefFactor;
                }

                return factor;
            }
        }

        /// <summary>Offset to the class's canonical unit.</summary>
        public double Offset => ToCanonical(0);

        /// <summary>Sets formulas relating this unit to a reference unit.</summary>
        public void UpdateFormula(UOM refUOM, string refFormulaFrom, string refFormulaTo)
        {
            lock (InMemoryServer.Lock)
            {
                RefUOM = refUOM;
                RefFormulaFrom = refFormulaFrom ?? string.Empty;
                RefFormulaTo = refFormulaTo ?? string.Empty;
            }
        }

        internal void SetReference(UOM refUOM, double factor, double offset)
        {
            RefUOM = refUOM;
            RefFactor = factor;
            RefOffset = offset;
        }

        /// <summary>One step toward the reference unit.</summary>
        private double ToReference(double value)
        {
            var formula = PickFormula(Abbreviation);
            return formula != null ? Formula.Evaluate(formula, Abbreviation, value) : value * RefFactor + RefOffset;
        }

        /// <summary>One step back from the reference unit.</summary>
        private double FromReference(double value)
        {
            var formula = RefUOM == null ? null : PickFormula(RefUOM.Abbreviation);
            if (formula != null)
            {
                return Formula.Evaluate(formula, RefUOM.Abbreviation, value);
            }

            return RefFactor == 0 ? double.NaN : (value - RefOffset) / RefFactor;
        }

        /// <summary>The formula that is written in terms of the given abbreviation, if any.</summary>
        private string PickFormula(string variable)
        {
            foreach (var f in new[] { RefFormulaFrom, RefFormulaTo })
            {
                if (!string.IsNullOrEmpty(f) && Formula.Uses(f, variable))
                {
                    return f;
                }
            }

            return null;
        }

        internal double ToCanonical(double value)
        {
            var result = value;
            for (var u = this; u.RefUOM != null; u = u.RefUOM)
            {
                result = u.ToReference(result);
            }

            return result;
        }

        internal double FromCanonical(double value)
        {
            var chain = new List<UOM>();
            for (var u = this; u.RefUOM != null; u = u.RefUOM)
            {
                chain.Add(u);
            }

            var result = value;
            for (var i = chain.Count - 1; i >= 0; i--)
            {
                result = chain[i].FromReference(result);
            }

            return result;
        }

        /// <summary>Converts a value in fromUOM to this unit; both must be of one class.</summary>
        public double Convert(object value, UOM fromUOM)
        {
            var number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (fromUOM == null || fromUOM == this)
            {
                return number;
            }

            if (fromUOM.Class != Class)
            {
                throw new InvalidOperationException("Cannot convert from '" + fromUOM.Name + "' to '" + Name + "': different classes.");
            }

            return FromCanonical(fromUOM.ToCanonical(number));
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Evaluates the unit formulas: numbers, one variable (a unit abbreviation), + - * / and
    /// parentheses.
    /// </summary>
    internal static class Formula
    {
        public static bool Uses(string formula, string variable)
        {
            try
            {
                Evaluate(formula, variable, 1);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static double Evaluate(string formula, string variable, double value)
        {
            var text = formula.Replace("[", string.Empty).Replace("]", string.Empty);
            var position = 0;
            var used = false;
            var result = Sum(text, ref position, variable, value, ref used);
            Skip(text, ref position);
            if (position != text.Length || !used)
            {
                throw new FormatException("Cannot read formula: " + formula);
            }

            return result;
        }

        private static void Skip(string text, ref int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }

        private static double Sum(string text, ref int position, string variable, double value, ref bool used)
        {
            var result = Product(text, ref position, variable, value, ref used);
            while (true)
            {
                Skip(text, ref position);
                if (position < text.Length && (text[position] == '+' || text[position] == '-'))
                {
                    var op = text[position++];
                    var right = Product(text, ref position, variable, value, ref used);
                    result = op == '+' ? result + right : result - right;
                }
                else
                {
                    return result;
                }
            }
        }

        private static double Product(string text, ref int position, string variable, double value, ref bool used)
        {
            var result = Atom(text, ref position, variable, value, ref used);
            while (true)
            {
                Skip(text, ref position);
                if (position < text.Length && (text[position] == '*' || text[position] == '/'))
                {
                    var op = text[position++];
                    var right = Atom(text, ref position, variable, value, ref used);
                    result = op == '*' ? result * right : result / right;
                }
                else
                {
                    return result;
                }
            }
        }

        private static double Atom(string text, ref int position, string variable, double value, ref bool used)
        {
            Skip(text, ref position);
            if (position >= text.Length)
            {
                throw new FormatException("Unexpected end of formula.");
            }

            if (text[position] == '(')
            {
                position++;
                var inner = Sum(text, ref position, variable, value, ref used);
                Skip(text, ref position);
                if (position >= text.Length || text[position] != ')')
                {
                    throw new FormatException("Missing ')'.");
                }

                position++;
                return inner;
            }

            if (text[position] == '-')
            {
                position++;
                return -Atom(text, ref position, variable, value, ref used);
            }

            if (!string.IsNullOrEmpty(variable) && string.CompareOrdinal(text, position, variable, 0, variable.Length) == 0)
            {
                position += variable.Length;
                used = true;
                return value;
            }

            var start = position;
            while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.' || text[position] == 'E' || text[position] == 'e'
                || ((text[position] == '+' || text[position] == '-') && position > start && (text[position - 1] == 'E' || text[position - 1] == 'e'))))
            {
                position++;
            }

            double number;
            if (position == start || !double.TryParse(text.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new FormatException("Cannot read formula at " + start + ".");
            }

            return number;
        }
    }
}
