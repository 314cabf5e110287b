// The start: does the host's part (and the publisher's) for the meta-data export subscriber, and no more.
using System;
using System.Data;
using openHistorian.Adapters;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <configuration database> <meta-data file> <adapter name> <adapter ID> [connection string]");
    return 1;
}

// The host points the configuration at its database
Gemstone.Configuration.Settings.Instance.ConnectionString = $"Data Source={args[0]}";

// The publisher's meta-data, as a DataSet written with WriteXml
DataSet metadata = new();
metadata.ReadXml(args[1]);

MetadataExportSubscriber adapter = new()
{
    Name = args[2],
    ID = uint.Parse(args[3]),
    ConnectionString = args.Length > 4 ? args[4] : string.Empty
};

adapter.StatusMessage += (level, message) => Console.WriteLine($"[{level}] {message}");
adapter.ProcessException += (level, exception) => Console.WriteLine($"[{level}] {exception.Message}");

adapter.Initialize();
adapter.ReceiveMetadata(metadata);

Console.WriteLine(adapter.Status);
return 0;
