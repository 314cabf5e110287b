using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace openHistorian.Adapters;

/// <summary>
/// Represents one time-stamped set of meta-data CRUD changes, written as a folder holding a CSV file for each table
/// with actions and a manifest.
/// </summary>
public class MetadataCrudExportSet(string subscriberName, DateTime timestamp)
{
    // Tables in the order they were first requested.
    private readonly Dictionary<string, CrudTableExport> m_tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets the adapter configuration recorded in the manifest.
    /// </summary>
    public Dictionary<string, object> Configuration { get; set; } = new();

    /// <summary>
    /// Gets whether any table holds an action.
    /// </summary>
    public bool HasChanges => TotalActions > 0;

    /// <summary>
    /// Gets the number of actions across all tables.
    /// </summary>
    public int TotalActions => m_tables.Values.Sum(table => table.Actions.Count);

    /// <summary>
    /// Gets the number of tables holding actions.
    /// </summary>
    public int TableCount => m_tables.Values.Count(table => table.Actions.Count > 0);

    /// <summary>
    /// Gets the export of the named table, made on the first call.
    /// </summary>
    public CrudTableExport GetTable(string tableName)
    {
        if (!m_tables.TryGetValue(tableName, out CrudTableExport table))
            m_tables[tableName] = table = new CrudTableExport();

        return table;
    }

    /// <summary>
    /// Writes the set into a folder under <paramref name="exportPath"/> named from the UTC timestamp, so that folder
    /// names sort in time order, and returns the folder's path.
    /// </summary>
    public string Write(string exportPath)
    {
        string setPath = Path.Combine(exportPath, timestamp.ToUniversalTime().ToString("yyyyMMdd_HHmmss_fff"));
        Directory.CreateDirectory(setPath);

        foreach ((string tableName, CrudTableExport table) in m_tables)
        {
            if (table.Actions.Count == 0)
                continue;

            StringBuilder csv = new();
            csv.AppendLine("Action,KeyField,KeyValue,RecordLabel,Field,CurrentValue,NewValue");

            foreach (CrudRecordAction action in table.Actions)
            {
                string record = string.Join(",", new[] { action.Action.ToString(), action.KeyField, action.KeyValue, action.RecordLabel }.Select(EscapeCsv));

                // An action without field changes, such as a delete, still gets one row
                if (action.Changes.Count == 0)
                    csv.AppendLine($"{record},,,");

                foreach (CrudFieldChange change in action.Changes)
                    csv.AppendLine($"{record},{EscapeCsv(change.Field)},{EscapeCsv(change.CurrentValue)},{EscapeCsv(change.NewValue)}");
            }

            File.WriteAllText(Path.Combine(setPath, $"{tableName}.csv"), csv.ToString());
        }

        string manifest = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["subscriberName"] = subscriberName,
            ["timestamp"] = timestamp.ToUniversalTime(),
            ["configuration"] = Configuration
        }, new JsonSerializerOptions { WriteIndented = true });

        File.WriteAllText(Path.Combine(setPath, "manifest.json"), manifest);

        return setPath;
    }

    // Quotes a value holding a comma, quote or line break, doubling its quotes.
    private static string EscapeCsv(string value)
    {
        value ??= string.Empty;

        return value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\"";
    }
}
