/*
 * Looks up localized strings in a resource set embedded in the assembly that defines a given type,
 * with each instance reading its default culture from a supplier delegate. The static Get and
 * TryGet methods go through the shared Table instance, which must be assigned first; if it is
 * unset or the id is null, they return DefaultValue or false. Instance lookups try the requested
 * culture first and retry with Culture() when the result is null or empty.
 */
namespace Normevex.Core.Client {
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Resources;

    using Extensions;

    #endregion

    /// <summary>
    /// Helper to get table stored values in local language.
    /// </summary>
    public class StringTable {
        #region Constants

        public const string DefaultValue = "! No Entry, go back to start!";

        #endregion

        #region Static Fields

        /// <summary>
        /// The delegate is evaluated on each lookup, so a later change to the current culture takes
        /// effect.
        /// </summary>
        private static readonly Func<CultureInfo> DefaultCulture =
            () => CultureInfo.CurrentCulture;

        #endregion

        #region Fields

        private readonly ResourceManager table;

        #endregion

        #region Public Properties

        /// <summary>
        /// Invoked on every fallback lookup, so it must not be null.
        /// </summary>
        public Func<CultureInfo> Culture {
            get;
            set;
        }

        /// <summary>
        /// Shared instance behind the static Get and TryGet methods.
        /// </summary>
        public static StringTable Table {
            get;
            set;
        }

        #endregion

        #region Constructor, Destructor

        public StringTable(string resource, Type type) : this(
            resource, type, DefaultCulture) {}

        public StringTable(string resource,
            Type type,
            Func<CultureInfo> culture) {
            Culture = culture;
            // The base name is resolved inside the assembly that defines the given type.
            table = new ResourceManager(resource,
                Assembly.GetAssembly(type));
        }

        #endregion

        #region Public Methods and Operators

        public static string Get(string id, CultureInfo alternateCulture) {
            if (Table.IsNull() || id.IsNull()) {
                return DefaultValue;
            }
            var translatedValue = Table.GetString(id, alternateCulture);

            translatedValue = translatedValue ?? DefaultValue;

            return translatedValue;
        }

        public static bool TryGet(string id,
            CultureInfo alternateCulture,
            out string translatedValue) {
            if (Table.IsNull() || id.IsNull()) {
                // ReSharper disable once AssignNullToNotNullAttribute
                translatedValue = null;
                return false;
            }
            translatedValue = Table.GetString(id, alternateCulture);
            // An empty string from the fallback still counts as success.
            return translatedValue != null;
        }

        public string GetString(string id, CultureInfo alternateCulture) {
            var result = table.GetString(id, alternateCulture);
            // An empty entry is treated as missing, so it falls through to the Culture() lookup.
            if (result.IsNullOrEmpty()) {
                result = GetString(id);
            }
            return result;
        }

        public string GetString(string id) {
            return table.GetString(id, Culture());
        }

        #endregion

        #region Methods

        public static string Get(string id) {
            if (Table.IsNull() || id.IsNull()) {
                return DefaultValue;
            }
            var value = Table.GetString(id);

            value = value ?? DefaultValue;

            return value;
        }

        public IEnumerable<KeyValuePair<string, string>>
            GetAllResources(
                CultureInfo alternateCulture) {
            // Both flags let the manager load the set and fall back to parent cultures when this
            // culture has none.
            var resource = table.GetResourceSet(alternateCulture, true, true);
            if (resource.IsNotNull()) {
                var resourceEnumerator = resource.GetEnumerator();
                while (resourceEnumerator.MoveNext()) {
                    // Non-string resources fail the cast and are skipped.
                    var value = resourceEnumerator.Value as string;
                    if (value.IsNull()) { continue; }
                    var key = (string) resourceEnumerator.Key;

                    yield return new KeyValuePair<string, string>(key, value);
                }
            }
        }

        #endregion
    }
}
