/*
 * Builds a SQLite configuration database for each test, hands the adapter a publisher DataSet and
 * checks the export folders and CSV rows it leaves. The constructor sets the shared Settings
 * connection string and seeds local devices, so it has to run before any adapter is made. Start
 * configures and initializes an adapter with exportPath under the test folder, then passes it the
 * DataSet through ReceiveMetadata. Run takes the newest set folder under the adapter name, and
 * Read gives that folder's CSV rows, whose columns follow the header written by
 * MetadataCrudExportSet.Write. Status messages are kept for assertions, and processing exceptions
 * are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Gemstone.Diagnostics;
using Microsoft.Data.Sqlite;
using openHistorian.Adapters;
using Xunit;

namespace Tests;

// Each test builds a fresh configuration database in a temporary folder and drives the adapter as the host does.
// The local parent device SUB1 (ID 1) is the adapter's own device: its Runtime row has the adapter's ID, 7.
public sealed class MetadataExportSubscriberTests : IDisposable
{
    /// <summary>
    /// s_dev1 exists both locally and in the publisher data, s_dev2 only locally, and s_dev3 is
    /// only ever sent by the publisher; s_m1 to s_m4 are split the same way by the measurement
    /// test.
    /// </summary>
    private static readonly Guid s_dev1 = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid s_dev2 = Guid.Parse("22222222-2222-2222-2222-222222222222");
    private static readonly Guid s_dev3 = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid s_m1 = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    private static readonly Guid s_m2 = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000002");
    private static readonly Guid s_m3 = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000003");
    private static readonly Guid s_m4 = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000004");

    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder, database and
    /// export tree; Dispose removes the whole folder.
    /// </summary>
    private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Filled by the StatusMessage handler of every adapter that Start creates, so a test that
    /// starts two adapters sees the messages of both.
    /// </summary>
    private readonly List<(MessageLevel Level, string Text)> m_messages = [];

    public MetadataExportSubscriberTests()
    {
        // With pooling off, disposing a connection closes the database file, so Dispose can delete
        // the folder.
        Gemstone.Configuration.Settings.Instance.ConnectionString = $"Data Source={Path.Combine(m_folder, "config.db")};Pooling=False";
        // The schema script is read from the test's output folder, so it has to be there at run
        // time.
        Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ConfigurationSchema.sql")));
        // DEV1 and DEV2 are children of SUB1. DEV1 stores its coordinates as REALs (-89.5, 35.25),
        // which AddDevice later sends back as the decimals -89.500 and 35.250.
        Execute($"""
            INSERT INTO Device(ID, UniqueID, Acronym, Internal) VALUES (1, '{Guid.NewGuid()}', 'SUB1', 1);
            INSERT INTO Runtime(ID, SourceID, SourceTable) VALUES (7, 1, 'Device');
            INSERT INTO Device(ID, ParentID, UniqueID, Acronym, Name, OriginalSource, AccessID, Longitude, Latitude, Internal) VALUES
                (2, 1, '{s_dev1}', 'DEV1', 'Old name', 'DEV1', 0, -89.5, 35.25, 0),
                (3, 1, '{s_dev2}', 'DEV2', 'Gone', 'DEV2', 0, 0, 0, 0);
            INSERT INTO SignalType(ID, Acronym) VALUES (1, 'FREQ'), (2, 'CALC');
            """);
    }

    private string ExportPath => Path.Combine(m_folder, "exports");

    public void Dispose()
    {
        Directory.Delete(m_folder, recursive: true);
    }

    [Fact]
    public void DeviceChangesAreExportedAsInsertUpdateAndDelete()
    {
        DataSet metadata = Metadata();
        AddDevice(metadata, s_dev1, "DEV1", "New name");
        AddDevice(metadata, s_dev3, "DEV3", "Bus \"3\", North");

        string[] rows = Run(metadata).Read("Device");

        // Only Name changes for DEV1. Longitude -89.500m and the REAL -89.5 both normalize to
        // "-89.5", so no coordinate update rows appear.
        Assert.Equal(["Update,UniqueID,11111111-1111-1111-1111-111111111111,DEV1,Name,Old name,New name"], rows.Where(row => row.StartsWith("Update")));
        // The name holds quotes and a comma, so EscapeCsv wraps it in quotes and doubles each
        // inner quote. An insert leaves CurrentValue empty.
        Assert.Contains("Insert,UniqueID,33333333-3333-3333-3333-333333333333,DEV3,Name,,\"Bus \"\"3\"\", North\"", rows);
        // With default settings, the test expects an inserted device to carry Enabled 0.
        Assert.Contains("Insert,UniqueID,33333333-3333-3333-3333-333333333333,DEV3,Enabled,,0", rows);
        // DEV2 is absent from the publisher data. Its delete row has no field changes, so it ends
        // in three empty columns.
        Assert.Contains("Delete,UniqueID,22222222-2222-2222-2222-222222222222,DEV2,,,", rows);
    }

    [Fact]
    public void MeasurementChangesKeepCalculatedMeasurementsWhileTheirDeletionIsOff()
    {
        // s_m3 uses SignalTypeID 2, the CALC type seeded in the constructor; s_m2 and s_m3 are
        // never sent by the publisher.
        Execute($"""
            INSERT INTO Measurement(SignalID, DeviceID, PointTag, SignalTypeID, SignalReference, Description, Internal) VALUES
                ('{s_m1}', 2, 'DEV1:FREQ', 1, 'DEV1-FQ', 'Old', 0),
                ('{s_m2}', 2, 'DEV1:GONE', 1, 'DEV1-FQ2', '', 0),
                ('{s_m3}', 2, 'DEV1:CALC', 2, 'DEV1-CV', '', 0);
            """);
        DataSet metadata = Metadata();
        AddDevice(metadata, s_dev1, "DEV1", "Old name");
        AddMeasurement(metadata, s_m1, "DEV1", "DEV1:FREQ", "New");
        AddMeasurement(metadata, s_m4, "DEV1", "DEV1:NEW", "Added");

        string[] rows = Run(metadata).Read("Measurement");

        Assert.Equal(["Update,SignalID,aaaaaaaa-0000-0000-0000-000000000001,DEV1:FREQ,Description,Old,New"], rows.Where(row => row.StartsWith("Update")));
        Assert.Contains("Insert,SignalID,aaaaaaaa-0000-0000-0000-000000000004,DEV1:NEW,DeviceAcronym,,DEV1", rows);
        // Of the two local-only measurements, only s_m2 is deleted; the calculated s_m3 is kept
        // while AutoDeleteCalculatedMeasurements keeps its default of false.
        Assert.Equal(["Delete,SignalID,aaaaaaaa-0000-0000-0000-000000000002,DEV1:GONE,,,"], rows.Where(row => row.StartsWith("Delete")));
    }

    [Fact]
    public void PhasorChangesCarryThePrimaryVoltageReference()
    {
        Execute("INSERT INTO Phasor(DeviceID, SourceIndex, Label, Type, Phase, BaseKV, Internal) VALUES (2, 1, 'VA', 'V', 'A', 500, 0), (2, 2, 'IA', 'I', 'A', 500, 0);");
        DataSet metadata = Metadata();
        AddDevice(metadata, s_dev1, "DEV1", "Old name");
        // 10 and 11 are publisher phasor IDs. Phasor 11 points at 10 as its primary voltage, and
        // 10 is DEV1 source index 1, so the expected PrimaryVoltage is "DEV1:1".
        AddPhasor(metadata, 10, "DEV1", 1, "VA bus", "V", null);
        AddPhasor(metadata, 11, "DEV1", 3, "IB", "I", 10);

        string[] rows = Run(metadata).Read("Phasor");

        // Phasors are keyed by device acronym and source index joined with "|". The local IA at
        // index 2 is never sent, so it becomes a delete.
        Assert.Equal(["Update,DeviceAcronym+SourceIndex,DEV1|1,DEV1:1 VA bus,Label,VA,VA bus"], rows.Where(row => row.StartsWith("Update")));
        Assert.Contains("Insert,DeviceAcronym+SourceIndex,DEV1|3,DEV1:3 IB,PrimaryVoltage,,DEV1:1", rows);
        Assert.Contains("Delete,DeviceAcronym+SourceIndex,DEV1|2,DEV1:2 IA,,,", rows);
    }

    [Fact]
    public void TableAndFieldSelectionLimitWhatIsWritten()
    {
        DataSet metadata = Metadata();
        AddDevice(metadata, s_dev3, "DEV3", "Three");
        AddMeasurement(metadata, s_m4, "DEV3", "DEV3:FREQ", "");

        ExportRun run = Run(metadata, "exportTables=Device; deviceExportFields=Acronym, Name");

        // GetFiles gives no set order, so the names are sorted before comparing. No
        // Measurement.csv exists because exportTables names only Device.
        Assert.Equal(["Device.csv", "manifest.json"], Directory.GetFiles(run.SetPath).Select(Path.GetFileName).Order());
        // Column 4 is Field, so the inserted device lists only the two selected fields.
        Assert.Equal(["Acronym", "Name"], run.Read("Device").Where(row => row.StartsWith("Insert")).Select(row => row.Split(',')[4]));
    }

    [Fact]
    public void SetsLandUnderTheAdapterNameAndOnlyTheNewestAreRetained()
    {
        string adapterPath = Path.Combine(ExportPath, "SUB1");
        // The folder names follow the set timestamp format. With a limit of two, the oldest set
        // (20000101) is expected to be removed, leaving 20000102 and the new set, which sorts
        // last.
        Directory.CreateDirectory(Path.Combine(adapterPath, "20000101_000000_000"));
        Directory.CreateDirectory(Path.Combine(adapterPath, "20000102_000000_000"));
        DataSet metadata = Metadata();
        AddDevice(metadata, s_dev3, "DEV3", "Three");

        ExportRun run = Run(metadata, "maxRetainedExportSets=2");

        Assert.Equal(adapterPath, Path.GetDirectoryName(run.SetPath));
        Assert.Equal(["20000102_000000_000", Path.GetFileName(run.SetPath)], Directory.GetDirectories(adapterPath).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void StatusReportsTheLastSetAndSkipsWriteNothing()
    {
        DataSet unchanged = Metadata();
        AddDevice(unchanged, s_dev1, "DEV1", "Old name");
        AddDevice(unchanged, s_dev2, "DEV2", "Gone");

        // No Runtime row has ID 99, so the adapter cannot find its own device and warns.
        MetadataExportSubscriber unknown = Start(unchanged, "", 99);
        Assert.Contains(m_messages, message => message.Level == MessageLevel.Warning && message.Text.Contains("could not resolve subscriber device record"));

        // The metadata matches the seeded devices, so nothing differs and the export folder is
        // never created.
        MetadataExportSubscriber noChanges = Start(unchanged, "", 7);
        Assert.Contains(m_messages, message => message.Text.Contains("no changes detected"));
        Assert.False(Directory.Exists(ExportPath));
        Assert.DoesNotContain("Last export set", unknown.Status + noChanges.Status);

        AddDevice(unchanged, s_dev3, "DEV3", "Three");
        ExportRun run = Run(unchanged);
        Assert.Contains($"Last export set: {run.SetPath}", run.Adapter.Status);
        // The insert of DEV3 writes one row per field but counts as a single action.
        Assert.Contains("Last export actions: 1", run.Adapter.Status);
    }

    [Fact]
    public void ValuesThatMeanTheSameNormalizeAlike()
    {
        // An int and a long both go through FormatNumber, so both become "3". Likewise 12.50m and
        // 12.5d both format as "12.5".
        Assert.Equal(CrudValue.Normalize(3), CrudValue.Normalize(3L));
        Assert.Equal(CrudValue.Normalize(12.50m), CrudValue.Normalize(12.5d));
        Assert.Equal("1", CrudValue.Normalize(true));
        Assert.Equal(CrudValue.Normalize(1L), CrudValue.Normalize(true));
        Assert.Equal("", CrudValue.Normalize(DBNull.Value));
        // 12.05d formats as "12.05", so dropping trailing zeros does not merge different values.
        Assert.NotEqual(CrudValue.Normalize(12.5m), CrudValue.Normalize(12.05d));
    }

    [Fact]
    public void SourcePrefixNamesPrefixAcronymsPointTagsAndKeys()
    {
        DataSet metadata = Metadata();
        AddDevice(metadata, s_dev3, "DEV3", "Three");
        AddMeasurement(metadata, s_m4, "DEV3", "DEV3:FREQ", "");
        AddPhasor(metadata, 10, "DEV3", 1, "VA", "V", null);

        // The expected prefix is the adapter name followed by "!", applied to record labels, field
        // values and the phasor key.
        ExportRun run = Run(metadata, "useSourcePrefixNames=true");

        Assert.Contains("Insert,UniqueID,33333333-3333-3333-3333-333333333333,SUB1!DEV3,Acronym,,SUB1!DEV3", run.Read("Device"));
        Assert.Contains("Insert,SignalID,aaaaaaaa-0000-0000-0000-000000000004,SUB1!DEV3:FREQ,PointTag,,SUB1!DEV3:FREQ", run.Read("Measurement"));
        Assert.Contains("Insert,DeviceAcronym+SourceIndex,SUB1!DEV3|1,SUB1!DEV3:1 VA,DeviceAcronym,,SUB1!DEV3", run.Read("Phasor"));
    }

    private MetadataExportSubscriber Start(DataSet metadata, string settings, uint id)
    {
        // With empty settings the string ends in "; ", and ParseKeyValuePairs drops that empty
        // entry.
        MetadataExportSubscriber adapter = new() { Name = "SUB1", ID = id, ConnectionString = $"exportPath={ExportPath}; {settings}" };
        adapter.StatusMessage += (level, text) => m_messages.Add((level, text));
        // Throwing inside the handler makes any exception the adapter reports fail the test.
        adapter.ProcessException += (_, exception) => throw exception;
        adapter.Initialize();
        adapter.ReceiveMetadata(metadata);
        return adapter;
    }

    private ExportRun Run(DataSet metadata, string settings = "")
    {
        MetadataExportSubscriber adapter = Start(metadata, settings, 7);
        // The timestamp folder names sort in time order, so Max picks the newest set.
        // GetDirectories throws if no set was written.
        return new ExportRun(adapter, Directory.GetDirectories(Path.Combine(ExportPath, "SUB1")).Max());
    }

    private sealed record ExportRun(MetadataExportSubscriber Adapter, string SetPath)
    {
        /// <summary>
        /// [1..] drops the CSV header line.
        /// </summary>
        public string[] Read(string table) => File.ReadAllLines(Path.Combine(SetPath, $"{table}.csv"))[1..];
    }

    /// <summary>
    /// Each call opens and closes its own connection, separate from the adapter's.
    /// </summary>
    private static void Execute(string sql)
    {
        using SqliteConnection connection = new(Gemstone.Configuration.Settings.Instance.ConnectionString);
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        command.ExecuteNonQuery();
    }

    private static DataSet Metadata()
    {
        DataSet metadata = new();
        // The column order must match the positional values passed by AddDevice, AddMeasurement
        // and AddPhasor.
        metadata.Tables.Add(Table("DeviceDetail", ("UniqueID", typeof(Guid)), ("Acronym", typeof(string)), ("Name", typeof(string)), ("IsConcentrator", typeof(bool)),
            ("OriginalSource", typeof(string)), ("ParentAcronym", typeof(string)), ("Longitude", typeof(decimal)), ("Latitude", typeof(decimal))));
        metadata.Tables.Add(Table("MeasurementDetail", ("SignalID", typeof(Guid)), ("DeviceAcronym", typeof(string)), ("PointTag", typeof(string)), ("SignalAcronym", typeof(string)),
            ("SignalReference", typeof(string)), ("Description", typeof(string)), ("Internal", typeof(bool))));
        metadata.Tables.Add(Table("PhasorDetail", ("ID", typeof(int)), ("DeviceAcronym", typeof(string)), ("SourceIndex", typeof(int)), ("Label", typeof(string)),
            ("Type", typeof(string)), ("Phase", typeof(string)), ("BaseKV", typeof(int)), ("PrimaryVoltageID", typeof(int))));
        return metadata;
    }

    private static DataTable Table(string name, params (string Name, Type Type)[] columns)
    {
        DataTable table = new(name);

        foreach ((string columnName, Type type) in columns)
            table.Columns.Add(columnName, type);

        return table;
    }

    // Longitude and latitude arrive as decimals with trailing zeros; the local values are SQLite REALs.
    private static void AddDevice(DataSet metadata, Guid uniqueID, string acronym, string name) =>
        metadata.Tables["DeviceDetail"].Rows.Add(uniqueID, acronym, name, false, null, null, uniqueID == s_dev1 ? -89.500m : 0.00m, uniqueID == s_dev1 ? 35.250m : 0m);

    private static void AddMeasurement(DataSet metadata, Guid signalID, string deviceAcronym, string pointTag, string description) =>
        metadata.Tables["MeasurementDetail"].Rows.Add(signalID, deviceAcronym, pointTag, "FREQ", deviceAcronym + "-FQ", description, false);

    /// <summary>
    /// The cast to object lets a null primaryVoltageID become DBNull.Value, which the DataRow
    /// stores as a missing value.
    /// </summary>
    private static void AddPhasor(DataSet metadata, int id, string deviceAcronym, int sourceIndex, string label, string type, int? primaryVoltageID) =>
        metadata.Tables["PhasorDetail"].Rows.Add(id, deviceAcronym, sourceIndex, label, type, "A", 500, (object)primaryVoltageID ?? DBNull.Value);
}
