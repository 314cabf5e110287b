// Stand-in: a small replacement for the STTP data subscriber that the adapter extends. The real one talks to a
// publisher over the network, which is not had here: ReceiveMetadata takes the place of the publisher's meta-data
// response. Written from the adapter's calls alone.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Timeseries.Adapters;

namespace sttp;

public class DataSubscriber
{
    /// <summary>
    /// Raised with the level and text of each status message.
    /// </summary>
    public event Action<MessageLevel, string> StatusMessage;

    /// <summary>
    /// Raised with the level and exception of each processing failure.
    /// </summary>
    public event Action<MessageLevel, Exception> ProcessException;

    public string Name { get; set; } = string.Empty;

    public uint ID { get; set; }

    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Gets the settings parsed from the connection string by <see cref="Initialize"/>.
    /// </summary>
    public Dictionary<string, string> Settings { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    [ConnectionStringParameter]
    public bool AutoSynchronizeMetadata { get; set; }

    [ConnectionStringParameter]
    public bool UseSourcePrefixNames { get; set; }

    [ConnectionStringParameter]
    public bool SyncIndependentDevices { get; set; }

    [ConnectionStringParameter]
    public bool MutualSubscription { get; set; }

    [ConnectionStringParameter]
    public bool Internal { get; set; }

    [ConnectionStringParameter]
    public bool AutoEnableSyncedDevices { get; set; }

    [ConnectionStringParameter]
    public bool AutoDeleteCalculatedMeasurements { get; set; }

    [ConnectionStringParameter]
    public bool AutoDeleteAlarmMeasurements { get; set; }

    [ConnectionStringParameter]
    public bool ReceiveInternalMetadata { get; set; } = true;

    [ConnectionStringParameter]
    public bool ReceiveExternalMetadata { get; set; } = true;

    /// <summary>
    /// Gets or sets the timeout, in seconds, of the meta-data synchronization's queries.
    /// </summary>
    [ConnectionStringParameter]
    public int MetadataSynchronizationTimeout { get; set; } = 30;

    public virtual string Status => $"               Adapter name: {Name}{Environment.NewLine}";

    /// <summary>
    /// Parses the connection string into <see cref="Settings"/> and sets each connection-string parameter property
    /// from the setting of the same name.
    /// </summary>
    public virtual void Initialize()
    {
        Settings = ConnectionString.ParseKeyValuePairs();

        foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<ConnectionStringParameterAttribute>() is null || !Settings.TryGetValue(property.Name, out string value))
                continue;

            property.SetValue(this, property.PropertyType == typeof(bool)
                ? value.ParseBoolean()
                : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Takes the place of the publisher's meta-data response.
    /// </summary>
    public void ReceiveMetadata(DataSet metadata)
    {
        OnMetaDataReceived(metadata);
    }

    protected virtual void OnMetaDataReceived(DataSet metadata)
    {
        if (AutoSynchronizeMetadata)
            SynchronizeMetadata();
    }

    protected virtual void SynchronizeMetadata()
    {
    }

    protected void OnStatusMessage(MessageLevel level, string status)
    {
        StatusMessage?.Invoke(level, status);
    }

    protected void OnProcessException(MessageLevel level, Exception exception)
    {
        ProcessException?.Invoke(level, exception);
    }

    protected string GetLoggingPath(string filePath)
    {
        return Path.Combine(AppContext.BaseDirectory, filePath);
    }
}
