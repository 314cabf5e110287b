using System;
using System.Collections.Generic;
using System.Globalization;

namespace openHistorian.Adapters;

/// <summary>
/// Defines the kinds of change that a meta-data synchronization would make to a record.
/// </summary>
public enum CrudActionType
{
    Insert,
    Update,
    Delete
}

/// <summary>
/// Represents one change to one field of a record.
/// </summary>
public class CrudFieldChange
{
    public string Field { get; set; }

    public string CurrentValue { get; set; }

    public string NewValue { get; set; }
}

/// <summary>
/// Represents an insert, update or delete of one record, with the field changes it makes.
/// </summary>
public class CrudRecordAction
{
    public CrudActionType Action { get; set; }

    public string KeyField { get; set; }

    public string KeyValue { get; set; }

    public string RecordLabel { get; set; }

    public List<CrudFieldChange> Changes { get; } = [];
}

/// <summary>
/// Represents the record actions of one meta-data table.
/// </summary>
public class CrudTableExport
{
    public List<CrudRecordAction> Actions { get; } = [];
}

/// <summary>
/// Normalizes database and inbound values into the text both sides of an update are compared by.
/// </summary>
public static class CrudValue
{
    /// <summary>
    /// Gets the text of a value: "" for null or DBNull, "1" or "0" for a bool (as SQLite keeps it), numbers in the
    /// invariant culture without trailing zeros, and a Guid in its "D" form.
    /// </summary>
    public static string Normalize(object value)
    {
        return value switch
        {
            null or DBNull => string.Empty,
            bool flag => flag ? "1" : "0",
            Guid guid => guid.ToString("D"),
            float or double when Math.Abs(Convert.ToDouble(value)) < 1e28 => FormatNumber(Convert.ToDecimal(value)),
            float or double => Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture),
            byte or sbyte or short or ushort or int or uint or long or ulong or decimal => FormatNumber(Convert.ToDecimal(value)),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
    }

    private static string FormatNumber(decimal value)
    {
        return value.ToString("0.############################", CultureInfo.InvariantCulture);
    }
}
