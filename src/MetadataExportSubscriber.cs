using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Data;
using Gemstone.Data.DataExtensions;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Timeseries.Adapters;
using sttp;
using AdoDataConnection = Gemstone.Data.AdoDataConnection;
using MessageLevel = Gemstone.Diagnostics.MessageLevel;

namespace openHistorian.Adapters;

/// <summary>
/// Represents a meta-data export subscriber that writes meta-data synchronization changes to CSV CRUD sets instead of
/// applying them to the local configuration database.
/// </summary>
[Description("STTP Metadata Export Subscriber: subscribes to an STTP publisher and exports the meta-data synchronization changes (inserts, updates, deletes) that would be applied to the local configuration database as time-stamped CSV CRUD sets for review and selective application, without writing to the database.")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[AdapterProtocol("STTP-CME", "IEEE 2664 Streaming Telemetry Transport Protocol with Cached Metadata Export", ProtocolType.Measurement, UIVisibility.Input, false)]
[UIAdapterProtocol("STTP-CME", "sttp.gemstone", "sttp.UI.STTP.js")]
[UIAdapterProtocol("STTP-CME", "sttp.gemstone", "sttp.UI.STTPChunk.js")]
public class MetadataExportSubscriber : DataSubscriber
{
    #region [ Members ]

    // Constants
    private const string DefaultExportTables = "Device,Measurement,Phasor";

    // Export field orders determine the order in which generated changes appear in the exported CRUD files.
    private static readonly string[] s_deviceInsertFieldOrder = [ "Acronym", "Name", "OriginalSource", "HistorianID",
        "AccessID", "Longitude", "Latitude", "ContactList", "ConnectionString", "Internal", "Enabled" ];
    /// <summary>
    /// Enabled is absent from the update order. An update never proposes changing a device's
    /// enabled state, while an insert does set it.
    /// </summary>
    private static readonly string[] s_deviceUpdateFieldOrder = [ "Acronym", "Name", "OriginalSource", "HistorianID",
        "AccessID", "Longitude", "Latitude", "ContactList", "ConnectionString", "Internal" ];
    private static readonly string[] s_measurementInsertFieldOrder = [ "DeviceAcronym", "HistorianID", "PointTag",
        "AlternateTag", "SignalType", "PhasorSourceIndex", "SignalReference", "Description", "Internal", "Subscribed",
        "Enabled" ];
    /// <summary>
    /// DeviceAcronym, Subscribed and Enabled are insert-only. An update never moves a measurement
    /// to another device or changes its subscription or enabled state.
    /// </summary>
    private static readonly string[] s_measurementUpdateFieldOrder = [ "HistorianID", "PointTag", "AlternateTag",
        "SignalType", "PhasorSourceIndex", "SignalReference", "Description", "Internal" ];
    private static readonly string[] s_phasorInsertFieldOrder = [ "DeviceAcronym", "SourceIndex", "Label", "Type",
        "Phase", "BaseKV", "PrimaryVoltage", "Internal" ];
    /// <summary>
    /// SourceIndex and DeviceAcronym form the key and PrimaryVoltage is insert-only. The
    /// current-value map built for updates has no PrimaryVoltage entry.
    /// </summary>
    private static readonly string[] s_phasorUpdateFieldOrder = [ "Label", "Type", "Phase", "BaseKV", "Internal" ];

    // Invalid file name characters used to sanitize a subscriber name into a safe export directory name.
    private static readonly char[] s_invalidFileNameChars = Path.GetInvalidFileNameChars();

    // Fields
    private volatile DataSet m_latestMetadata;
    private string m_exportPath = string.Empty;
    private string[] m_exportTables = [];
    private Dictionary<string, HashSet<string>> m_exportFields = new(StringComparer.OrdinalIgnoreCase);
    private long m_exportSetsWritten;
    private string m_lastExportPath = string.Empty;
    private DateTime m_lastExportTime;
    private int m_lastExportActionCount;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the base directory where meta-data CRUD export sets are written. When left blank, the adapter
    /// logging path (or the application base directory) is used with a <c>MetadataExports</c> sub-folder.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue("")]
    [Description("Defines the base directory where time-stamped meta-data CRUD export sets are written. Leave blank to use the adapter logging path (or application base) under a 'MetadataExports' folder.")]
    [Label("Export Path")]
    public string ExportPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the comma-separated list of meta-data tables to include in the CRUD export. Supported tables are
    /// <c>Device</c>, <c>Measurement</c> and <c>Phasor</c>.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DefaultExportTables)]
    [Description("Defines the comma-separated list of meta-data tables to include in the CRUD export. Available tables: Device, Measurement, Phasor.")]
    [Label("Export Tables")]
    public string ExportTables { get; set; } = DefaultExportTables;

    /// <summary>
    /// Gets or sets the comma-separated list of <c>Device</c> fields included in the CRUD export. When blank, all
    /// default <c>Device</c> fields are included.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue("")]
    [Description("Defines the comma-separated list of Device fields to include in the export. Leave blank to include all default Device fields. Available: Acronym, Name, OriginalSource, HistorianID, AccessID, Longitude, Latitude, ContactList, ConnectionString, Internal, Enabled.")]
    [Label("Device Export Fields")]
    public string DeviceExportFields { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the comma-separated list of <c>Measurement</c> fields included in the CRUD export. When blank,
    /// all default <c>Measurement</c> fields are included.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue("")]
    [Description("Defines the comma-separated list of Measurement fields to include in the export. Leave blank to include all default Measurement fields. Available: DeviceAcronym, HistorianID, PointTag, AlternateTag, SignalType, PhasorSourceIndex, SignalReference, Description, Internal, Subscribed, Enabled.")]
    [Label("Measurement Export Fields")]
    public string MeasurementExportFields { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the comma-separated list of <c>Phasor</c> fields included in the CRUD export. When blank, all
    /// default <c>Phasor</c> fields are included.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue("")]
    [Description("Defines the comma-separated list of Phasor fields to include in the export. Leave blank to include all default Phasor fields. Available: DeviceAcronym, SourceIndex, Label, Type, Phase, BaseKV, PrimaryVoltage, Internal.")]
    [Label("Phasor Export Fields")]
    public string PhasorExportFields { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the maximum number of export sets retained in the export path. Older export sets are pruned when
    /// this limit is exceeded. Zero retains all sets.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(0)]
    [Description("Defines the maximum number of export sets to retain in the export path; older sets are pruned. Set to zero to retain all sets.")]
    [Label("Max Retained Export Sets")]
    public int MaxRetainedExportSets { get; set; }

    /// <summary>
    /// Gets the current status of this meta-data export subscriber.
    /// </summary>
    public override string Status
    {
        get
        {
            StringBuilder status = new();

            status.Append(base.Status);
            status.AppendLine($"      Metadata export path: {m_exportPath}");
            status.AppendLine($"             Export tables: {(m_exportTables.Length > 0 ? string.Join(", ", m_exportTables) : "None")}");
            status.AppendLine($"       Export sets written: {m_exportSetsWritten:N0}");

            // The last-export lines appear only after at least one set has been written.
            if (m_exportSetsWritten > 0)
            {
                status.AppendLine($"           Last export set: {m_lastExportPath}");
                status.AppendLine($"          Last export time: {m_lastExportTime:yyyy-MM-dd HH:mm:ss}");
                status.AppendLine($"       Last export actions: {m_lastExportActionCount:N0}");
            }

            return status.ToString();
        }
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initializes the meta-data export subscriber, resolving export fields, export path and default meta-data
    /// synchronization behavior.
    /// </summary>
    public override void Initialize()
    {
        // Re-use the base subscriber initialization (subscription options, host scope, reconnection parameters, etc.)
        base.Initialize();

        // Resolve which tables to export along with the configured per-table field selections
        m_exportTables = ParseList(ExportTables, DefaultExportTables);
        // Keys are matched case-insensitively. A null entry means the field list was blank and all
        // fields are exported.
        m_exportFields = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Device"] = ParseFieldSet(DeviceExportFields),
            ["Measurement"] = ParseFieldSet(MeasurementExportFields),
            ["Phasor"] = ParseFieldSet(PhasorExportFields)
        };

        // Resolve the export path relative to the adapter logging path (or application base) using the adapter name
        m_exportPath = ResolveExportPath(ExportPath);

        // Enable meta-data synchronization by default unless explicitly configured
        if (!Settings.ContainsKey("AutoSynchronizeMetadata"))
            AutoSynchronizeMetadata = true;
    }

    /// <summary>
    /// Caches the most recently received meta-data before passing it on to the base handler.
    /// </summary>
    protected override void OnMetaDataReceived(DataSet metadata)
    {
        // Stored in a volatile field so that the export run reads the newest set received, even
        // when that set arrived on another thread.
        m_latestMetadata = metadata;
        base.OnMetaDataReceived(metadata);
    }

    /// <summary>
    /// Calculates the meta-data CRUD changes that would be applied by the meta-data synchronization and writes them
    /// to a time-stamped export set instead of applying them to the local configuration database.
    /// </summary>
    protected override void SynchronizeMetadata()
    {
        // Read the field once into a local, so that a set arriving mid-export cannot swap the data
        // partway through one export run.
        DataSet metadata = m_latestMetadata;

        // Synchronization can be triggered before any meta-data has arrived. In that case nothing
        // is compared and nothing is written.
        if (metadata is null)
        {
            OnStatusMessage(MessageLevel.Warning, "Metadata CRUD export skipped: no meta-data has been received.");
            return;
        }

        try
        {
            ExportMetadataChanges(metadata);
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner exception. The next synchronization
            // starts a fresh export.
            OnProcessException(MessageLevel.Error, new InvalidOperationException($"Failed to export meta-data CRUD changes: {ex.Message}", ex));
        }
    }

    // Calculates and writes the meta-data CRUD changes between the local configuration database and the received
    // meta-data without applying changes to the database.
    private void ExportMetadataChanges(DataSet metadata)
    {
        DateTime timestamp = DateTime.UtcNow;
        MetadataCrudExportSet exportSet = new(Name, timestamp)
        {
            Configuration = BuildConfigurationSnapshot()
        };

        using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);

        // Resolve the record in this configuration that represents this subscriber, along with its import parent
        object parentIDRecord = database.Connection.ExecuteScalar(MetadataSynchronizationTimeout, $"SELECT SourceID FROM Runtime WHERE ID = {(int)ID} AND SourceTable='Device'");

        // A null or DBNull result means this adapter has no Device row in the Runtime table, so
        // there is no parent to scope the comparison against.
        if (parentIDRecord is null || parentIDRecord == DBNull.Value)
        {
            OnStatusMessage(MessageLevel.Warning, "Metadata CRUD export skipped: could not resolve subscriber device record from Runtime table.");
            return;
        }

        int parentID = Convert.ToInt32(parentIDRecord);

        // Resolve the local historian identifier of the parent device
        object historianID = database.Connection.ExecuteScalar(MetadataSynchronizationTimeout, $"SELECT HistorianID FROM Device WHERE ID = {parentID}");
        // With source prefixing on, every target acronym, point tag and signal reference gets the
        // adapter name and "!" in front. For example, "SUB1" turns "DEV1" into "SUB1!DEV1".
        string sourcePrefix = UseSourcePrefixNames ? $"{Name}!" : string.Empty;

        // Capture the current device/measurement/phasor configuration state for comparison
        DeviceState deviceState = LoadDeviceState(database, parentID);

        // Export changes for each selected meta-data table
        if (IsTableEnabled("Device") && metadata.Tables.Contains("DeviceDetail"))
            ExportDeviceChanges(metadata, exportSet, deviceState, parentID, historianID, sourcePrefix);

        if (IsTableEnabled("Measurement") && metadata.Tables.Contains("MeasurementDetail"))
            ExportMeasurementChanges(database, metadata, exportSet, deviceState, historianID, sourcePrefix);

        if (IsTableEnabled("Phasor") && metadata.Tables.Contains("PhasorDetail"))
            ExportPhasorChanges(database, metadata, exportSet, deviceState, sourcePrefix);

        // Write the export set (even an empty change set is logged as a status message, but only non-empty sets are written to disk)
        if (!exportSet.HasChanges)
        {
            // An empty change set is reported but not written, and pruning is skipped because no
            // new set was added.
            OnStatusMessage(MessageLevel.Info, "Metadata CRUD export: no changes detected; no export set written.");
            return;
        }

        // The counters below are updated only after Write returns. A failed write throws out to
        // SynchronizeMetadata, which logs it and leaves the status unchanged.
        string filePath = exportSet.Write(m_exportPath);

        m_exportSetsWritten++;
        m_lastExportPath = filePath;
        // The timestamp is captured in UTC for timing the export and converted to local time only
        // for the status display.
        m_lastExportTime = timestamp.ToLocalTime();
        m_lastExportActionCount = exportSet.TotalActions;

        OnStatusMessage(MessageLevel.Info, $"Metadata CRUD export wrote {exportSet.TotalActions:N0} action(s) across {exportSet.TableCount:N0} table(s) to \"{filePath}\" in {(DateTime.UtcNow - timestamp).TotalSeconds:N2} seconds.");

        PruneOldExportSets();
    }

    // Exports device insert/update/delete actions by comparing inbound device detail against devices with the same
    // parent (original source).
    private void ExportDeviceChanges(DataSet metadata, MetadataCrudExportSet exportSet, DeviceState deviceState, int parentID, object historianID, string sourcePrefix)
    {
        DataTable deviceDetail = metadata.Tables["DeviceDetail"];
        DataColumnCollection columns = deviceDetail.Columns;
        bool hasAccessID = columns.Contains("AccessID");
        bool hasLongitude = columns.Contains("Longitude");
        bool hasLatitude = columns.Contains("Latitude");
        bool hasCompanyAcronym = columns.Contains("CompanyAcronym");
        bool hasProtocolName = columns.Contains("ProtocolName");
        bool hasVendorAcronym = columns.Contains("VendorAcronym");
        bool hasVendorDeviceName = columns.Contains("VendorDeviceName");
        bool hasInterconnectionName = columns.Contains("InterconnectionName");
        bool hasConnectionString = columns.Contains("ConnectionString");
        DataRow[] deviceRows = SelectDeviceRows(deviceDetail);
        HashSet<Guid> incomingUniqueIDs = deviceRows
            .Select(row => row.ConvertGuidField("UniqueID"))
            .ToHashSet();

        CrudTableExport table = exportSet.GetTable("Device");
        HashSet<string> selected = GetSelectedFields("Device");

        foreach (DataRow row in deviceRows)
        {
            // Concentrator rows are never exported as devices. A missing value is read as "0" (not
            // a concentrator).
            if (row["IsConcentrator"].ToNonNullString("0").ParseBoolean())
                continue;

            // Skip transitively-sourced meta-data when this subscriber is not accepting it
            if (MutualSubscription && Internal && !string.IsNullOrEmpty(row.Field<string>("OriginalSource")))
                continue;

            Guid uniqueID = row.ConvertGuidField("UniqueID");
            string acronym = sourcePrefix + row.Field<string>("Acronym");
            // Absent optional columns fall back to zero, so comparisons against local values use a
            // fixed default instead of failing.
            int accessID = hasAccessID ? row.ConvertField<int>("AccessID") : 0;
            decimal longitude = hasLongitude ? row.ConvertNullableField<decimal>("Longitude") ?? 0 : 0;
            decimal latitude = hasLatitude ? row.ConvertNullableField<decimal>("Latitude") ?? 0 : 0;
            string protocolName = hasProtocolName ? row.Field<string>("ProtocolName") ?? string.Empty : string.Empty;
            string connectionString = hasConnectionString ? row.Field<string>("ConnectionString") ?? string.Empty : string.Empty;

            // Build the contact list from the available device detail fields
            Dictionary<string, string> contactListPairs = new();

            if (hasCompanyAcronym)
                contactListPairs["companyAcronym"] = row.Field<string>("CompanyAcronym") ?? string.Empty;

            if (hasProtocolName)
                contactListPairs["protocolName"] = protocolName;

            if (hasVendorAcronym)
                contactListPairs["vendorAcronym"] = row.Field<string>("VendorAcronym") ?? string.Empty;

            if (hasVendorDeviceName)
                contactListPairs["vendorDeviceName"] = row.Field<string>("VendorDeviceName") ?? string.Empty;

            if (hasInterconnectionName)
                contactListPairs["interconnectionName"] = row.Field<string>("InterconnectionName") ?? string.Empty;

            // For independently synchronized devices, add the phasor protocol to the connection string
            if (SyncIndependentDevices && !string.IsNullOrWhiteSpace(protocolName))
            {
                // Any existing phasorProtocol key in the connection string is overwritten with the
                // inbound protocol name.
                Dictionary<string, string> connectionStringPairs = connectionString.ParseKeyValuePairs();
                connectionStringPairs["phasorProtocol"] = protocolName;
                connectionString = connectionStringPairs.JoinKeyValuePairs();
            }

            // Determine the parent reference used by the device synchronization
            object originalSource;

            // Without independent synchronization, the original source is the prefixed parent
            // acronym (or the device's own acronym when it has no parent). In internal mode it is
            // null.
            if (!SyncIndependentDevices)
            {
                if (!Internal)
                    originalSource = !string.IsNullOrEmpty(row.Field<string>("ParentAcronym"))
                        ? sourcePrefix + row.Field<string>("ParentAcronym")
                        : sourcePrefix + row.Field<string>("Acronym");
                else
                    originalSource = DBNull.Value;
            }
            else
            {
                // For independently synchronized devices the parent ID is written as invariant
                // text. This matches the OriginalSource lookup in LoadDeviceState, so later runs
                // find these devices as existing.
                originalSource = parentID.ToString(CultureInfo.InvariantCulture);
            }

            // Compose the full source device record values used for insert actions
            Dictionary<string, object> newValues = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Acronym"] = acronym,
                ["Name"] = row.Field<string>("Name") ?? string.Empty,
                ["OriginalSource"] = originalSource is DBNull ? null : originalSource,
                ["HistorianID"] = historianID is DBNull ? null : historianID,
                ["AccessID"] = accessID,
                ["Longitude"] = longitude,
                ["Latitude"] = latitude,
                ["ContactList"] = contactListPairs.JoinKeyValuePairs(),
                ["Internal"] = Internal,
                ["Enabled"] = AutoEnableSyncedDevices
            };

            if (hasConnectionString)
                newValues["ConnectionString"] = connectionString;

            // The "D" format gives the hyphenated 36-character form, used for both insert/update
            // keys and delete keys.
            string keyValue = uniqueID.ToString("D");

            // A match is made by UniqueID only. An acronym change on an existing device shows up
            // as an update, not as a delete plus insert.
            if (deviceState.ExistingByUniqueID.TryGetValue(uniqueID, out DataRow existing))
            {
                // Compose the comparable current record values
                Dictionary<string, object> currentValues = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Acronym"] = existing["Acronym"],
                    ["Name"] = existing["Name"],
                    ["OriginalSource"] = existing["OriginalSource"],
                    ["HistorianID"] = existing["HistorianID"],
                    ["AccessID"] = existing["AccessID"],
                    ["Longitude"] = existing["Longitude"],
                    ["Latitude"] = existing["Latitude"],
                    ["ContactList"] = existing["ContactList"],
                    ["ConnectionString"] = existing["ConnectionString"],
                    ["Internal"] = existing["Internal"]
                };

                CrudRecordAction action = BuildUpdate("UniqueID", keyValue, acronym, s_deviceUpdateFieldOrder, newValues, currentValues, selected);

                if (action is not null)
                    table.Actions.Add(action);
            }
            else
            {
                table.Actions.Add(BuildInsert("UniqueID", keyValue, acronym, s_deviceInsertFieldOrder, newValues, selected));
            }
        }

        // Determine which local devices would be deleted by meta-data synchronization, i.e., local devices no longer
        // present in the received meta-data.
        if (incomingUniqueIDs.Count <= 0)
            return;

        // Deletes are proposed only when at least one inbound device was accepted. An empty or
        // fully filtered device table therefore never proposes deleting every local device.
        foreach ((Guid uniqueID, DataRow existing) in deviceState.ExistingByUniqueID)
        {
            if (incomingUniqueIDs.Contains(uniqueID))
                continue;

            // Falls back to the UniqueID text when the local acronym is null.
            string label = existing.Field<string>("Acronym") ?? uniqueID.ToString("D");
            table.Actions.Add(new CrudRecordAction
            {
                Action = CrudActionType.Delete,
                KeyField = "UniqueID",
                KeyValue = uniqueID.ToString("D"),
                RecordLabel = label
            });
        }
    }

    // Exports measurement insert/update/delete actions by comparing inbound measurement detail against the
    // measurements of the devices participating in this configuration.
    private void ExportMeasurementChanges(AdoDataConnection database, DataSet metadata, MetadataCrudExportSet exportSet, DeviceState deviceState, object historianID, string sourcePrefix)
    {
        DataTable measurementDetail = metadata.Tables["MeasurementDetail"];
        DataColumnCollection columns = measurementDetail.Columns;
        bool hasPhasorSourceIndex = columns.Contains("PhasorSourceIndex");
        bool hasAlternateTag = columns.Contains("AlternateTag");

        // Build lookup cache of signal type acronyms to identifiers
        Dictionary<string, int> signalTypeCache = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<int, string> signalTypeAcronyms = new();

        foreach (DataRow row in database.Connection.RetrieveData(MetadataSynchronizationTimeout, "SELECT ID, Acronym FROM SignalType").Rows)
        {
            string acronym = row.Field<string>("Acronym") ?? string.Empty;

            // Signal types with blank acronyms are not cached. Measurements using them are skipped
            // below, and on delete their type reads as an empty string.
            if (string.IsNullOrWhiteSpace(acronym))
                continue;

            int id = row.ConvertField<int>("ID");
            signalTypeCache[acronym] = id;
            signalTypeAcronyms[id] = acronym;
        }

        // Determine the set of device acronyms that will exist in the subscriber configuration after import
        HashSet<string> metadataDeviceAcronyms = GetMetadataDeviceAcronyms(metadata);

        // Load existing measurement records
        Dictionary<Guid, DataRow> existingMeasurements = LoadCurrentMeasurements(database, deviceState);

        DataRow[] measurementRows = SelectMeasurementRows(measurementDetail);
        HashSet<Guid> incomingSignalIDs = new();
        CrudTableExport table = exportSet.GetTable("Measurement");
        HashSet<string> selected = GetSelectedFields("Measurement");

        foreach (DataRow row in measurementRows)
        {
            string deviceAcronym = row.Field<string>("DeviceAcronym") ?? string.Empty;
            string signalAcronym = row.Field<string>("SignalAcronym") ?? string.Empty;

            // The device must be one of the meta-data device acronyms and the signal type must be defined
            if (string.IsNullOrWhiteSpace(deviceAcronym) || !metadataDeviceAcronyms.Contains(deviceAcronym) || string.IsNullOrWhiteSpace(signalAcronym) || !signalTypeCache.ContainsKey(signalAcronym))
                continue;

            Guid signalID = row.ConvertGuidField("SignalID");
            // The ID is recorded before any comparison, so every accepted inbound measurement
            // protects the local record with the same SignalID from deletion.
            incomingSignalIDs.Add(signalID);

            string pointTag = sourcePrefix + row.Field<string>("PointTag");
            // DBNull marks an absent value and becomes null in the new-value map, so both the
            // missing-column and null-value cases normalize the same way.
            object phasorSourceIndex = hasPhasorSourceIndex ? row.ConvertNullableField<int>("PhasorSourceIndex") ?? (object)DBNull.Value : DBNull.Value;
            object alternateTag = hasAlternateTag ? row.Field<string>("AlternateTag") ?? (object)DBNull.Value : DBNull.Value;

            // Compose the full source measurement record values used for insert actions
            Dictionary<string, object> newValues = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DeviceAcronym"] = sourcePrefix + deviceAcronym,
                ["HistorianID"] = historianID is DBNull ? null : historianID,
                ["PointTag"] = pointTag,
                ["AlternateTag"] = alternateTag is DBNull ? null : alternateTag,
                ["SignalType"] = signalAcronym,
                ["PhasorSourceIndex"] = phasorSourceIndex is DBNull ? null : phasorSourceIndex,
                ["SignalReference"] = sourcePrefix + row.Field<string>("SignalReference"),
                ["Description"] = row.Field<string>("Description") ?? string.Empty,
                ["Internal"] = Internal,
                ["Subscribed"] = false,
                ["Enabled"] = true
            };

            string keyValue = signalID.ToString("D");

            if (existingMeasurements.TryGetValue(signalID, out DataRow existing))
            {
                // The local type ID is mapped back to its acronym so that it compares with the
                // inbound SignalAcronym. An unknown ID gives null.
                int existingSignalTypeID = existing.ConvertField<int>("SignalTypeID");

                Dictionary<string, object> currentValues = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["HistorianID"] = existing["HistorianID"],
                    ["PointTag"] = existing["PointTag"],
                    ["AlternateTag"] = existing["AlternateTag"],
                    ["SignalType"] = signalTypeAcronyms.GetValueOrDefault(existingSignalTypeID),
                    ["PhasorSourceIndex"] = existing["PhasorSourceIndex"],
                    ["SignalReference"] = existing["SignalReference"],
                    ["Description"] = existing["Description"],
                    ["Internal"] = existing["Internal"]
                };

                CrudRecordAction action = BuildUpdate("SignalID", keyValue, pointTag, s_measurementUpdateFieldOrder, newValues, currentValues, selected);

                if (action is not null)
                    table.Actions.Add(action);
            }
            else
            {
                table.Actions.Add(BuildInsert("SignalID", keyValue, pointTag, s_measurementInsertFieldOrder, newValues, selected));
            }
        }

        // Determine which local measurements would be deleted by meta-data synchronization, honoring the mutual
        // subscription and calculated/alarm measurement deletion options.
        if (incomingSignalIDs.Count == 0)
            return;

        // As with devices, this loop is reached only when some inbound measurement passed the
        // filters. An empty inbound set never marks all local measurements for deletion.
        foreach ((Guid signalID, DataRow existing) in existingMeasurements)
        {
            if (incomingSignalIDs.Contains(signalID))
                continue;

            int signalTypeID = existing.ConvertField<int>("SignalTypeID");
            // Defaults to an empty string so the CALC and ALRM comparisons below never see null.
            string signalType = signalTypeAcronyms.GetValueOrDefault(signalTypeID, string.Empty);

            // Private mutual subscribers keep local internal measurements, because those are never
            // sent to them. All other configurations apply the calculated and alarm deletion
            // options instead.
            if (MutualSubscription && !Internal)
            {
                // Mutually subscribing private subscribers don't transitively receive internal measurements
                if (existing["Internal"].ToNonNullString("0").ParseBoolean())
                    continue;
            }
            else
            {
                // Default measurements won't be deleted when their synchronization options are disabled
                if (!AutoDeleteCalculatedMeasurements && signalType.Equals("CALC", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!AutoDeleteAlarmMeasurements && signalType.Equals("ALRM", StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            string label = existing.Field<string>("PointTag") ?? signalID.ToString("D");
            table.Actions.Add(new CrudRecordAction
            {
                Action = CrudActionType.Delete,
                KeyField = "SignalID",
                KeyValue = signalID.ToString("D"),
                RecordLabel = label
            });
        }
    }

    // Loads existing measurement records for all devices in this subscriber configuration.
    private Dictionary<Guid, DataRow> LoadCurrentMeasurements(AdoDataConnection database, DeviceState deviceState)
    {
        Dictionary<Guid, DataRow> currentMeasurements = new();

        if (deviceState.ExistingDeviceIDs.Count == 0)
            return currentMeasurements;

        // Only integer IDs are joined here. The empty case returns early above, because "IN ()"
        // would not be a valid list.
        string deviceIDs = string.Join(",", deviceState.ExistingDeviceIDs);
        DataTable table = database.Connection.RetrieveData(MetadataSynchronizationTimeout, $"SELECT SignalID, DeviceID, HistorianID, PointTag, AlternateTag, SignalTypeID, PhasorSourceIndex, SignalReference, Description, Internal FROM Measurement WHERE DeviceID IN ({deviceIDs})");

        // A SignalID that appears more than once keeps its last row.
        foreach (DataRow row in table.Rows)
            currentMeasurements[row.ConvertGuidField("SignalID")] = row;

        return currentMeasurements;
    }

    // Exports phasor insert/update/delete actions by comparing inbound phasor detail against the phasors of the
    // devices participating in this configuration.
    private void ExportPhasorChanges(AdoDataConnection database, DataSet metadata, MetadataCrudExportSet exportSet, DeviceState deviceState, string sourcePrefix)
    {
        DataTable phasorDetail = metadata.Tables["PhasorDetail"];
        DataColumnCollection columns = phasorDetail.Columns;
        bool hasBaseKV = columns.Contains("BaseKV");
        // Voltage references can only be resolved when rows carry their own ID and one of the two
        // reference columns exists.
        bool hasVoltageReferences = columns.Contains("ID") && (columns.Contains("PrimaryVoltageID") || columns.Contains("DestinationPhasorID"));
        // PrimaryVoltageID is preferred. DestinationPhasorID is used only when PrimaryVoltageID is
        // absent.
        string voltageReferenceField = columns.Contains("PrimaryVoltageID") ? "PrimaryVoltageID" : "DestinationPhasorID";

        // Build lookup cache of phasor reference IDs to their device:source-index composite acronyms
        Dictionary<int, string> phasorAcronyms = new();
        Dictionary<int, int> phasorVoltageReferences = new();

        if (hasVoltageReferences)
        {
            foreach (DataRow row in phasorDetail.Rows)
            {
                int id = row.ConvertField<int>("ID");
                string deviceAcronymSource = row.Field<string>("DeviceAcronym") ?? string.Empty;
                int sourceIndex = row.ConvertField<int>("SourceIndex");
                // Composite reference text for voltage lookups. For example, device "DEV1" with
                // source index 2 and prefix "SUB1!" becomes "SUB1!DEV1:2".
                phasorAcronyms[id] = $"{sourcePrefix}{deviceAcronymSource}:{sourceIndex}";

                int? primaryVoltageID = row.ConvertNullableField<int>(voltageReferenceField);

                if (primaryVoltageID.HasValue)
                    phasorVoltageReferences[id] = primaryVoltageID.Value;
            }
        }

        // Determine the set of device acronyms that will exist in the subscriber configuration after import
        HashSet<string> metadataDeviceAcronyms = GetMetadataDeviceAcronyms(metadata);

        // Capture existing device IDs for devices involved in this meta-data update
        HashSet<int> scopedDeviceIDs = new();

        foreach (string acronym in metadataDeviceAcronyms)
        {
            // Inbound acronyms are unprefixed, while local ones carry the prefix. The prefix is
            // added here before the lookup.
            if (deviceState.ExistingIdByAcronym.TryGetValue(sourcePrefix + acronym, out int deviceID))
                scopedDeviceIDs.Add(deviceID);
        }

        // Load existing phasor records
        Dictionary<(int DeviceID, int SourceIndex), DataRow> existingPhasors = LoadCurrentPhasors(database, deviceState);

        // Track phasors received per device for deletion detection
        Dictionary<int, HashSet<int>> receivedSourceIndicesByDeviceID = new();
        CrudTableExport table = exportSet.GetTable("Phasor");
        HashSet<string> selected = GetSelectedFields("Phasor");

        foreach (DataRow row in phasorDetail.Rows)
        {
            string deviceAcronym = row.Field<string>("DeviceAcronym") ?? string.Empty;

            // The device must be one of the meta-data device acronyms
            if (string.IsNullOrWhiteSpace(deviceAcronym) || !metadataDeviceAcronyms.Contains(deviceAcronym))
                continue;

            int sourceIndex = row.ConvertField<int>("SourceIndex");
            string deviceAcronymTarget = sourcePrefix + deviceAcronym;
            // A null label is exported as "undefined" and is compared that way against the local
            // label.
            string label = row.Field<string>("Label") ?? "undefined";

            // Phasor type and phase are reduced to a single character
            string type = (row.Field<string>("Type") ?? "V").TruncateLeft(1);
            string phase = (row.Field<string>("Phase") ?? "+").TruncateLeft(1);

            // Compose the full source phasor record values used for insert actions
            Dictionary<string, object> newValues = new(StringComparer.OrdinalIgnoreCase)
            {
                ["DeviceAcronym"] = deviceAcronymTarget,
                ["SourceIndex"] = sourceIndex,
                ["Label"] = label,
                ["Type"] = type,
                ["Phase"] = phase,
                ["Internal"] = Internal
            };

            if (hasBaseKV)
                newValues["BaseKV"] = row.ConvertField<int>("BaseKV");

            if (hasVoltageReferences)
            {
                int id = row.ConvertField<int>("ID");

                // PrimaryVoltage is set only when both the reference and the referenced phasor row
                // are found. Otherwise the field is left out of the insert.
                if (phasorVoltageReferences.TryGetValue(id, out int primaryVoltageID) && phasorAcronyms.TryGetValue(primaryVoltageID, out string voltageReference))
                    newValues["PrimaryVoltage"] = voltageReference;
            }

            // The key joins the prefixed device acronym and the source index. For example,
            // "SUB1!DEV1" with index 3 gives "SUB1!DEV1|3".
            string keyValue = $"{deviceAcronymTarget}|{sourceIndex}";
            // Trim removes the trailing space left when the label is empty.
            string recordLabel = $"{deviceAcronymTarget}:{sourceIndex} {label}".Trim();

            // The phasor's device is matched by prefixed acronym. Received source indices are
            // tracked only for devices that already exist locally.
            if (deviceState.ExistingIdByAcronym.TryGetValue(deviceAcronymTarget, out int targetDeviceID))
            {
                if (!receivedSourceIndicesByDeviceID.TryGetValue(targetDeviceID, out HashSet<int> receivedSourceIndices))
                    receivedSourceIndicesByDeviceID[targetDeviceID] = receivedSourceIndices = new HashSet<int>();

                receivedSourceIndices.Add(sourceIndex);

                if (existingPhasors.TryGetValue((targetDeviceID, sourceIndex), out DataRow existing))
                {
                    Dictionary<string, object> currentValues = new(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Label"] = existing["Label"],
                        ["Type"] = existing["Type"],
                        ["Phase"] = existing["Phase"],
                        ["Internal"] = existing["Internal"],
                        ["BaseKV"] = existing["BaseKV"]
                    };

                    CrudRecordAction action = BuildUpdate("DeviceAcronym+SourceIndex", keyValue, recordLabel, s_phasorUpdateFieldOrder, newValues, currentValues, selected);

                    if (action is not null)
                        table.Actions.Add(action);
                }
                else
                {
                    table.Actions.Add(BuildInsert("DeviceAcronym+SourceIndex", keyValue, recordLabel, s_phasorInsertFieldOrder, newValues, selected));
                }
            }
            else
            {
                // The target device does not exist locally yet, so there is nothing to compare
                // against and the phasor is always an insert.
                table.Actions.Add(BuildInsert("DeviceAcronym+SourceIndex", keyValue, recordLabel, s_phasorInsertFieldOrder, newValues, selected));
            }
        }

        // Determine which local phasors would be deleted by meta-data synchronization, i.e., local phasors no longer
        // present for devices in the received meta-data.
        if (MutualSubscription && Internal)
            return;

        // Phasor deletes are limited to local devices whose prefixed acronym appears in the
        // inbound device list. Phasors of other local devices under the same parent are never
        // proposed for deletion.
        foreach ((var key, DataRow existing) in existingPhasors)
        {
            if (!scopedDeviceIDs.Contains(key.DeviceID))
                continue;

            // A phasor is kept when its source index arrived for the same device ID. A device with
            // no received phasors at all has every scoped phasor proposed for deletion.
            if (receivedSourceIndicesByDeviceID.TryGetValue(key.DeviceID, out HashSet<int> receivedSourceIndices) && receivedSourceIndices.Contains(key.SourceIndex))
                continue;

            // Falls back to the numeric device ID when the local device had a blank acronym.
            string deviceAcronym = deviceState.AcronymByID.GetValueOrDefault(key.DeviceID, key.DeviceID.ToString(CultureInfo.InvariantCulture));
            string label = existing.Field<string>("Label") ?? string.Empty;
            table.Actions.Add(new CrudRecordAction
            {
                Action = CrudActionType.Delete,
                KeyField = "DeviceAcronym+SourceIndex",
                KeyValue = $"{deviceAcronym}|{key.SourceIndex}",
                RecordLabel = $"{deviceAcronym}:{key.SourceIndex} {label}".Trim()
            });
        }
    }

    // Loads existing phasor records for all devices in this subscriber configuration.
    private Dictionary<(int DeviceID, int SourceIndex), DataRow> LoadCurrentPhasors(AdoDataConnection database, DeviceState deviceState)
    {
        Dictionary<(int DeviceID, int SourceIndex), DataRow> currentPhasors = new();

        if (deviceState.ExistingDeviceIDs.Count == 0)
            return currentPhasors;

        // Same rule as for measurements: the early return above keeps the IN list from ever being
        // empty.
        string deviceIDs = string.Join(",", deviceState.ExistingDeviceIDs);
        DataTable table = database.Connection.RetrieveData(MetadataSynchronizationTimeout, $"SELECT DeviceID, SourceIndex, Label, Type, Phase, Internal, BaseKV FROM Phasor WHERE DeviceID IN ({deviceIDs})");

        foreach (DataRow row in table.Rows)
            currentPhasors[(row.ConvertField<int>("DeviceID"), row.ConvertField<int>("SourceIndex"))] = row;

        return currentPhasors;
    }

    // Loads the device records which exist in this configuration prior to meta-data import for the parent source.
    private DeviceState LoadDeviceState(AdoDataConnection database, int parentID)
    {
        DeviceState state = new();

        // Lookup devices which exist in this configuration for the parent source
        string parentColumn = SyncIndependentDevices ? "OriginalSource" : "ParentID";
        // The parameter type follows the column. OriginalSource holds the parent ID as invariant
        // text (for example "42"), while ParentID holds the integer.
        object parentValue = SyncIndependentDevices ? parentID.ToString(CultureInfo.InvariantCulture) : parentID;

        string query = database.ParameterizedQueryString("SELECT ID, UniqueID, Acronym, Name, OriginalSource, HistorianID, AccessID, Longitude, Latitude, ContactList, ConnectionString, Internal FROM Device WHERE " + parentColumn + " = {0}", "scope");
        DataTable deviceTable = database.Connection.RetrieveData(MetadataSynchronizationTimeout, query, parentValue);

        foreach (DataRow row in deviceTable.Rows)
        {
            Guid uniqueID = row.ConvertGuidField("UniqueID");
            int id = row.ConvertField<int>("ID");
            string acronym = row.Field<string>("Acronym") ?? string.Empty;

            // Devices with a duplicate UniqueID keep their last row. Every device ID is still
            // collected, even when its acronym is blank.
            state.ExistingByUniqueID[uniqueID] = row;
            state.ExistingDeviceIDs.Add(id);

            // Blank acronyms are left out of the acronym maps, so phasors cannot target such
            // devices by name.
            if (string.IsNullOrWhiteSpace(acronym))
                continue;

            state.ExistingIdByAcronym[acronym] = id;
            state.AcronymByID[id] = acronym;
        }

        return state;
    }

    // Gets the set of device acronyms expected to exist in the subscriber configuration after meta-data import.
    private HashSet<string> GetMetadataDeviceAcronyms(DataSet metadata)
    {
        HashSet<string> acronyms = new(StringComparer.OrdinalIgnoreCase);

        if (!metadata.Tables.Contains("DeviceDetail"))
            return acronyms;

        foreach (DataRow row in SelectDeviceRows(metadata.Tables["DeviceDetail"]))
        {
            string acronym = row.Field<string>("Acronym") ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(acronym))
                acronyms.Add(acronym);
        }

        return acronyms;
    }

    // Selects the device rows of the inbound meta-data to process, according to the subscriber meta-data reception
    // options.
    private DataRow[] SelectDeviceRows(DataTable deviceDetail)
    {
        // Mutual subscription processes all device rows regardless of the reception options, but
        // the measurement selection below does not use this override.
        if ((ReceiveInternalMetadata && ReceiveExternalMetadata) || MutualSubscription)
            return deviceDetail.Select();

        if (ReceiveInternalMetadata)
            return deviceDetail.Select("OriginalSource IS NULL");

        if (ReceiveExternalMetadata)
            return deviceDetail.Select("OriginalSource IS NOT NULL");

        // When internal or external meta-data is blocked at reception, no device meta-data is processed
        return Array.Empty<DataRow>();
    }

    // Selects the measurement rows of the inbound meta-data to process, according to the subscriber meta-data
    // reception options.
    private DataRow[] SelectMeasurementRows(DataTable measurementDetail)
    {
        if (ReceiveInternalMetadata && ReceiveExternalMetadata)
            return measurementDetail.Select();

        // Internal is compared as a number in the DataTable filter. Any non-zero value counts as
        // internal.
        if (ReceiveInternalMetadata)
            return measurementDetail.Select("Internal <> 0");

        if (ReceiveExternalMetadata)
            return measurementDetail.Select("Internal = 0");

        // When internal or external meta-data is blocked at reception, no measurement meta-data is processed
        return Array.Empty<DataRow>();
    }

    // Creates an insert action populated with all included fields which have values. Fields without values are
    // omitted so that existing local values (or column defaults) remain unchanged by the eventual import.
    private static CrudRecordAction BuildInsert(string keyField, string keyValue, string label, IReadOnlyList<string> fieldOrder, Dictionary<string, object> newValues, HashSet<string> selected)
    {
        CrudRecordAction action = new()
        {
            Action = CrudActionType.Insert,
            KeyField = keyField,
            KeyValue = keyValue,
            RecordLabel = label
        };

        foreach (string field in fieldOrder)
        {
            // A null selection means no field list was configured, and every field in the order is
            // included.
            if (selected is not null && !selected.Contains(field))
                continue;

            // Fields missing from the new values are skipped. For example, ConnectionString is
            // left out of a device insert when the inbound table has no such column.
            if (!newValues.TryGetValue(field, out object value))
                continue;

            action.Changes.Add(new CrudFieldChange
            {
                Field = field,
                NewValue = CrudValue.Normalize(value)
            });
        }

        return action;
    }

    // Creates an update action containing only the fields which differ between the inbound meta-data and the current
    // local record. Returns <c>null</c> when no included fields differ.
    private static CrudRecordAction BuildUpdate(string keyField, string keyValue, string label, IReadOnlyList<string> fieldOrder, Dictionary<string, object> newValues, Dictionary<string, object> currentValues, HashSet<string> selected)
    {
        CrudRecordAction action = new()
        {
            Action = CrudActionType.Update,
            KeyField = keyField,
            KeyValue = keyValue,
            RecordLabel = label
        };

        foreach (string field in fieldOrder)
        {
            if (selected is not null && !selected.Contains(field))
                continue;

            if (!newValues.TryGetValue(field, out object newRawValue))
                continue;

            // A missing current value stays null and is normalized like any other value, so the
            // field is reported as changed whenever the new value normalizes differently.
            currentValues.TryGetValue(field, out object currentRawValue);

            string currentValue = CrudValue.Normalize(currentRawValue);
            string newValue = CrudValue.Normalize(newRawValue);

            // Both sides pass through the same normalization before an ordinal comparison. Type
            // differences between database values and inbound values therefore only count as a
            // change when the normalized text differs.
            if (string.Equals(currentValue, newValue, StringComparison.Ordinal))
                continue;

            action.Changes.Add(new CrudFieldChange
            {
                Field = field,
                CurrentValue = currentValue,
                NewValue = newValue
            });
        }

        // Returns null when every included field matches, so callers add update actions only for
        // records that really differ.
        return action.Changes.Count > 0 ? action : null;
    }

    private bool IsTableEnabled(string table)
    {
        return m_exportTables.Contains(table, StringComparer.OrdinalIgnoreCase);
    }

    private HashSet<string> GetSelectedFields(string table)
    {
        return m_exportFields.TryGetValue(table, out HashSet<string> fields) ? fields : null;
    }

    private string ResolveExportPath(string configured)
    {
        string basePath = string.IsNullOrWhiteSpace(configured)
            ? GetLoggingPath("MetadataExports")
            : configured;

        string subFolder = SanitizeFileName(Name);
        // A blank adapter name puts export sets directly in the base path.
        return string.IsNullOrWhiteSpace(subFolder) ? basePath : Path.Combine(basePath, subFolder);
    }

    private Dictionary<string, object> BuildConfigurationSnapshot()
    {
        return new Dictionary<string, object>
        {
            ["exportTables"] = m_exportTables,
            ["deviceFields"] = DescribeFields("Device"),
            ["measurementFields"] = DescribeFields("Measurement"),
            ["phasorFields"] = DescribeFields("Phasor"),
            ["useSourcePrefixNames"] = UseSourcePrefixNames,
            ["receiveInternalMetadata"] = ReceiveInternalMetadata,
            ["receiveExternalMetadata"] = ReceiveExternalMetadata,
            ["mutualSubscription"] = MutualSubscription,
            ["internal"] = Internal,
            ["syncIndependentDevices"] = SyncIndependentDevices,
            ["autoEnableSyncedDevices"] = AutoEnableSyncedDevices,
            ["autoDeleteCalculatedMeasurements"] = AutoDeleteCalculatedMeasurements,
            ["autoDeleteAlarmMeasurements"] = AutoDeleteAlarmMeasurements
        };
    }

    private object DescribeFields(string table)
    {
        HashSet<string> fields = GetSelectedFields(table);
        // Shown as "(all)" in the configuration snapshot when no field list was configured.
        return fields is null ? "(all)" : fields.ToArray();
    }

    private void PruneOldExportSets()
    {
        // Zero or any negative limit disables pruning entirely.
        if (MaxRetainedExportSets <= 0)
            return;

        // A pruning failure is only logged. The export set that was just written stays in place
        // and the export is still counted.
        try
        {
            DirectoryInfo exportDirectory = new(m_exportPath);

            if (!exportDirectory.Exists)
                return;

            IEnumerable<DirectoryInfo> setDirectories = exportDirectory
                .GetDirectories()
                .OrderByDescending(dir => dir.Name, StringComparer.Ordinal);

            // Directories are ordered by name in descending ordinal order and the first
            // MaxRetainedExportSets are kept. For example, with a limit of 3 and five set
            // directories, the two that sort lowest are deleted.
            foreach (DirectoryInfo directory in setDirectories.Skip(MaxRetainedExportSets))
                directory.Delete(recursive: true);
        }
        catch (Exception ex)
        {
            OnStatusMessage(MessageLevel.Warning, $"Failed to prune old metadata export sets: {ex.Message}");
        }
    }

    private static string[] ParseList(string value, string fallback)
    {
        // A blank setting falls back to the default list. Empty entries and surrounding spaces are
        // dropped, so " Device,,Phasor " gives two tables.
        return (string.IsNullOrWhiteSpace(value) ? fallback : value)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static HashSet<string> ParseFieldSet(string value)
    {
        // Returns null rather than an empty set, so blank means all fields instead of none.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return new HashSet<string>(
            value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
    }

    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // Each invalid file-name character is replaced with '_'. For example, "A/B" becomes "A_B".
        return new string(name.Select(character => Array.IndexOf(s_invalidFileNameChars, character) < 0 ? character : '_').ToArray());
    }

    #endregion

    #region [ Helper Classes ]

    // Represents the device configuration state before meta-data synchronization.
    private sealed class DeviceState
    {
        public Dictionary<Guid, DataRow> ExistingByUniqueID { get; } = new();

        /// <summary>
        /// Acronyms are matched case-insensitively, like the inbound acronym set.
        /// </summary>
        public Dictionary<string, int> ExistingIdByAcronym { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<int, string> AcronymByID { get; } = new();

        public HashSet<int> ExistingDeviceIDs { get; } = new();
    }

    #endregion
}
