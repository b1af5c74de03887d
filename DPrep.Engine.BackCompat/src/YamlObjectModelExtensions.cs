/*
 * Reads typed values from YAML mappings whose keys and values arrive as objects, and checks a
 * mapping's key set against allowed or required names. Each getter looks the field up, converts
 * its ToString text, and falls back to the default only when the key is absent; a key that is
 * present with a null or unparseable value always throws. The two Ensure methods report every
 * offending name in a single exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DPrep.Engine.BackCompat
{
    /// <summary>
    /// Typed readers and field checks over YAML mappings, whose keys and values arrive as plain
    /// objects; every failure is an ArgumentException prefixed with clause.
    /// </summary>
    internal static class YamlObjectModelExtensions
    {
        /// <summary>
        /// A null defaultValue makes the field required; bool.TryParse accepts "true" or "False" in
        /// any casing, but not "yes" or "1".
        /// </summary>
        public static bool GetBool(this Dictionary<object, object> source, string fieldName, bool? defaultValue = null, string clause = null)
        {
            if (source.TryGetValue(fieldName, out object value))
            {
                if (value != null && bool.TryParse(value.ToString(), out bool result))
                {
                    return result;
                }

                throw new ArgumentException($"{clause} '{fieldName}' property has to be a valid boolean. Got '{value}' instead.");
            }

            if (defaultValue.HasValue)
            {
                return defaultValue.Value;
            }

            throw new ArgumentException($"{clause} '{fieldName}' property must be provided.");
        }

        /// <summary>
        /// Parsing uses the current culture's integer rules, so "1.5" or a number outside the long
        /// range throws instead of being truncated or wrapped.
        /// </summary>
        public static long GetLong(this Dictionary<object, object> source, string fieldName, long? defaultValue = null, string clause = null)
        {
            if (source.TryGetValue(fieldName, out object value))
            {
                if (value != null && long.TryParse(value.ToString(), out long result))
                {
                    return result;
                }

                throw new ArgumentException($"{clause} '{fieldName}' property has to be a valid long. Got '{value}' instead.");
            }

            if (defaultValue.HasValue)
            {
                return defaultValue.Value;
            }

            throw new ArgumentException($"{clause} '{fieldName}' property must be provided.");
        }

        public static double GetDouble(this Dictionary<object, object> source, string fieldName, double? defaultValue = null, string clause = null)
        {
            if (source.TryGetValue(fieldName, out object value))
            {
                // YAML writes decimals with a dot, so parsing uses the invariant culture whatever the
                // machine's culture is.
                if (value != null && double.TryParse(value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double result))
                {
                    // NumberStyles.Float allows exponents such as "1e3", and AllowThousands lets
                    // "1,000.5" yield 1000.5.
                    return result;
                }

                throw new ArgumentException($"{clause} '{fieldName}' property has to be a valid float. Got '{value}' instead.");
            }

            if (defaultValue.HasValue)
            {
                return defaultValue.Value;
            }

            throw new ArgumentException($"{clause} '{fieldName}' property must be provided.");
        }

        /// <summary>
        /// Because a null default means required, a missing string field can never come back as
        /// null; a non-string value such as a boxed integer 5 is returned as "5".
        /// </summary>
        public static string GetString(this Dictionary<object, object> source, string fieldName, string defaultValue = null, string clause = null)
        {
            if (source.TryGetValue(fieldName, out object value))
            {
                if (value != null)
                {
                    return value.ToString();
                }

                throw new ArgumentException($"{clause} '{fieldName}' property must have a value.");
            }

            if (defaultValue != null)
            {
                return defaultValue;
            }

            throw new ArgumentException($"{clause} '{fieldName}' property must be provided.");
        }

        public static void EnsureOnlySupportedFields(this Dictionary<object, object> source, string[] allowedProperties, string parentName)
        {
            // Keys are compared by their ToString text, and Except is a set difference, so a name
            // given twice is reported once; the lazy query runs again when building the message.
            IEnumerable<string> invalidProperties = source.Keys.Select(k => k.ToString()).Except(allowedProperties);
            if (invalidProperties.Any())
            {
                throw new ArgumentException($"{parentName} does not support some of the provided properties: {string.Join(", ", invalidProperties)}.");
            }
        }

        public static void EnsureRequiredFields(this Dictionary<object, object> source, string[] requiredProperties, string parentName)
        {
            // Required names are matched against the raw keys with default equality, so only keys
            // that are equal strings count as present, and a key whose value is null still counts.
            IEnumerable<object> missingRequiredProperties = requiredProperties.Except(source.Keys);

            if (missingRequiredProperties.Any())
            {
                throw new ArgumentException($"{parentName} is missing required properties: {string.Join(", ", missingRequiredProperties)}.");
            }
        }
    }
}
