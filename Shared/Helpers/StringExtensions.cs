/*
 * String helpers: camel casing through Newtonsoft's camel-case naming strategy, and ordinal
 * equality that ignores case and treats two nulls as equal.
 */
using System;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class StringExtensions
    {
        private static readonly CamelCaseNamingStrategy CamelCase = new CamelCaseNamingStrategy();

        public static string ToCamelCase(this string text) => CamelCase.GetPropertyName(text, false);

        public static bool EqualsIgnoringCase(this string? text, string? other) =>
            string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
    }
}
