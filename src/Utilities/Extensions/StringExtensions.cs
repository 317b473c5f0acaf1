/*
 * String helpers for blank checks, version parsing and Json.NET conversion.
 */
using System;
using Newtonsoft.Json;

namespace Briteza.Phoenix.Updater.Utilities.Extensions
{
    internal static class StringExtensions
    {
        public static bool IsWhitespace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsNotWhitespace(this string value) => !value.IsWhitespace();

        /// <summary>
        /// Null, blank or unreadable text gives an empty Version.
        /// </summary>
        public static Version ToVersion(this string value) => Version.TryParse(value, out var version) ? version : new Version();

        public static Version ToSemanticVersion(this string value) => value.ToVersion().ToSemanticVersion();

        /// <summary>
        /// Text that is not JSON, such as an HTML error page, makes Json.NET throw.
        /// </summary>
        public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
    }
}
