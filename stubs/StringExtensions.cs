// Stand-in: a small replacement for the string extensions of the host's libraries, which are not had here.
// Written from the adapter's calls alone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Gemstone.StringExtensions;

public static class StringExtensions
{
    /// <summary>
    /// Gets the value's text, or <paramref name="nonNullValue"/> for null or DBNull.
    /// </summary>
    public static string ToNonNullString(this object value, string nonNullValue)
    {
        return value is null or DBNull ? nonNullValue : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True for "true" in any case or a non-zero integer.
    /// </summary>
    public static bool ParseBoolean(this string value)
    {
        value = value?.Trim() ?? string.Empty;

        if (bool.TryParse(value, out bool result))
            return result;

        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) && number != 0;
    }

    /// <summary>
    /// Parses <c>key=value; key2=value2</c> into a case-insensitive dictionary.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string value)
    {
        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);

        foreach (string pair in (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int index = pair.IndexOf('=');

            if (index > 0)
                pairs[pair[..index].Trim()] = pair[(index + 1)..].Trim();
        }

        return pairs;
    }

    /// <summary>
    /// Joins key/value pairs back into the <c>key=value; key2=value2</c> form.
    /// </summary>
    public static string JoinKeyValuePairs(this Dictionary<string, string> pairs)
    {
        return string.Join("; ", pairs.Select(pair => $"{pair.Key}={pair.Value}"));
    }

    /// <summary>
    /// Gets the first <paramref name="length"/> characters of the value.
    /// </summary>
    public static string TruncateLeft(this string value, int length)
    {
        return value.Length > length ? value[..length] : value;
    }
}
