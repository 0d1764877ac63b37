/*
 * Runs xunit tests on the adapters that Program builds, over a temporary SQLite file and a free
 * loopback port. Tests observe the adapters through two queues. One holds log lines formatted
 * "Level: text" or "Exception: ...", and the other holds every AlarmMeasurement raised by
 * NewMeasurements. Start attaches these handlers before Initialize and Start. Connect starts the
 * subscriber, then the publisher, and waits for the first archive replay and a registered client.
 * WaitFor polls conditions on these queues and, on timeout, fails with the whole log.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.StringExtensions;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Host;
using Microsoft.Data.Sqlite;
using sttp;
using Xunit;

// Both adapters share Settings.Instance, so the tests share one database at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace waveAppsDataTransfer.Tests;

// Each test starts from a new database holding the schema and the host's samples, with the adapters made as the host makes them.
public sealed class AdapterTests : IDisposable
{
    /// <summary>
    /// These are signal IDs from the sample SQL. The first test shows that only the two alarms
    /// survive the publisher's input filter, and the live-alarm test shows that Frequency is not
    /// logged.
    /// </summary>
    private const string Alarm1 = "3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f01", Alarm2 = "3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f02", Frequency = "3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f03";

    /// <summary>
    /// GetTempFileName creates an empty file, which SQLite opens as a new database.
    /// </summary>
    private readonly string m_database = Path.GetTempFileName();
    private readonly DataSet m_dataSource;
    private readonly int m_port;
    private readonly ConcurrentQueue<string> m_log = new();
    private readonly ConcurrentQueue<AlarmMeasurement> m_alarms = new();
    private DataSubscriber m_subscriber;
    private DataPublisher m_publisher;

    public AdapterTests()
    {
        // Runs the schema plus the two sample files found next to the test binary. It also points
        // Settings.Instance at this test's file.
        m_dataSource = Program.OpenDatabase(m_database, new[] { "measurements.sql", "substation.sql" }.Select(file => Path.Combine(AppContext.BaseDirectory, file)));
        // Binding to port 0 lets the system choose a free port. Stopping the listener releases it
        // for the subscriber.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        m_port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    public void Dispose()
    {
        m_publisher?.Dispose();
        m_subscriber?.Dispose();
        // Pooled connections keep the database file open, so they are closed before the delete.
        SqliteConnection.ClearAllPools();
        File.Delete(m_database);
    }

    [Fact]
    public void PublisherNarrowsDataSourceAndMetadataToInputKeys()
    {
        // This publisher is never started, so the unreachable "localhost:1" is never dialled;
        // Initialize alone fills MetadataTables.
        DataPublisher publisher = Program.CreatePublisher("localhost:1", m_dataSource);
        publisher.Initialize();

        Assert.Equal([Alarm1, Alarm2, "metadata:", Alarm1, Alarm2], SignalIDs(publisher));

        // With no input keys, the data source ends up with no rows, and the metadata names only
        // Guid.Empty.
        publisher.InputMeasurementKeys = [];
        publisher.DataSource = m_dataSource;

        Assert.Equal(["metadata:", Guid.Empty.ToString()], SignalIDs(publisher));
    }

    [Fact]
    public void SubscriberTakesSubstationIDFromSettingElseName()
    {
        // An explicit SubstationID setting wins, while the unconfigured subscriber falls back to
        // its adapter name.
        DataSubscriber configured = Program.CreateSubscriber("CENTRAL", 1);
        configured.ConnectionString += "; SubstationID=SUB7";
        DataSubscriber unconfigured = Program.CreateSubscriber("CENTRAL", 1);
        configured.Initialize();
        unconfigured.Initialize();

        Assert.Equal("SUB7", configured.SubstationID);
        Assert.Contains("Substation ID: SUB7", configured.Status);
        Assert.Equal("CENTRAL", unconfigured.SubstationID);
    }

    [Fact]
    public void ProtocolUIResourcesAreEmbedded()
    {
        UIAdapterProtocolAttribute[] attributes = typeof(DataSubscriber).GetCustomAttributes<UIAdapterProtocolAttribute>().ToArray();
        Assert.Equal(2, attributes.Length);
        // The resource name is the assembly name followed by the resource name. A missing stream
        // gives null, and null > 0 is false, so the assert fails with that resource's name.
        Assert.All(attributes, attribute =>
            Assert.True(Assembly.Load(attribute.AssemblyName).GetManifestResourceStream(attribute.AssemblyName + attribute.ResourceName)?.Length > 0, attribute.ResourceName));
    }

    [Fact]
    public void SubscriberGetsMissedEventsOnConnectAndNotAgainAfterReconnect()
    {
        // Reads the stored events before connecting. It expects three alarms in order: event 0
        // raised at its start, then event 1 raised at its start and cleared at its end time.
        EventDetails[] events = Events();
        Connect();
        WaitFor(() => m_alarms.Count == 3);

        Assert.Equal([(events[0].EventGuid, 1.0D, events[0].StartTime), (events[1].EventGuid, 1.0D, events[1].StartTime), (events[1].EventGuid, 0.0D, events[1].EndTime.Value)],
            m_alarms.Select(alarm => (alarm.AlarmID, alarm.Value, (DateTime)alarm.AlarmTimestamp)));
        // Afterwards every stored event keeps its details, and its Type reads "CENTRAL", the
        // subscriber's name.
        Assert.Equal(events.Select(details => ("CENTRAL", details.Details)), Events().Select(details => (details.Type, details.Details)));

        // The publisher handles this echo after the replay request, and its test response reaches the subscriber after any replay.
        m_publisher.Dispose();
        StartPublisher();
        WaitFor(() => Count("Successfully sent last archived") == 2);
        m_subscriber.SendServerCommand(ServerCommand.UserCommand02, "after replay request");
        WaitFor(() => Count("processed test response") == 1);
        m_publisher.TestConnection();
        WaitFor(() => Count("Info: Received ") == 1);

        // The second connection added no alarm to the three from the first.
        Assert.Equal(3, m_alarms.Count);
    }

    [Fact]
    public void PublisherPublishesLiveAlarmEvents()
    {
        Connect();
        WaitFor(() => m_alarms.Count == 3);
        string alarmWithoutEvent = Guid.NewGuid().ToString();
        // The key is registered but no EventDetails row holds it.
        MeasurementKey.CreateOrUpdate(Guid.Parse(alarmWithoutEvent), "EVENT:99");

        Queue((Frequency, 1.0D), (alarmWithoutEvent, 1.0D));
        WaitFor(() => Count($"Warning: Measurement with SignalID \"{alarmWithoutEvent}\"") == 1);
        // Frequency leaves no log line at all, while the eventless alarm gives exactly one
        // warning.
        Assert.Equal(0, Count(Frequency));

        Queue((Alarm1, 1.0D));
        WaitFor(() => m_alarms.Count == 4);
        Queue((Alarm1, 0.0D));
        WaitFor(() => m_alarms.Count == 5);

        // Raising and then clearing Alarm1 gives values 1 and 0, both under event 0's EventGuid.
        Assert.Equal([(Events()[0].EventGuid, 1.0D), (Events()[0].EventGuid, 0.0D)], m_alarms.Skip(3).Select(alarm => (alarm.AlarmID, alarm.Value)));
    }

    [Fact]
    public void SubscriberRejectsBadPublicationsAndStoresGoodOnesWhole()
    {
        // The test plays the publisher with a raw TcpClient connected to the subscriber's port.
        StartSubscriber();
        using TcpClient peer = new();
        peer.Connect(IPAddress.Loopback, m_port);

        Dictionary<string, string> good = new() { ["SignalID"] = Alarm1, ["EventID"] = Guid.NewGuid().ToString(), ["StartTime"] = "639000000000000000", ["EndTime"] = "0", ["Value"] = "1.0", ["EventDetails"] = "a=1; b={c;d}" };
        Dictionary<string, string> With(string key, string value) => new(good) { [key] = value };
        // Each field missing, an unparsable time, an unknown signal and a clear of an event never stored.
        Dictionary<string, string>[] bad = [.. good.Keys.Select(key => good.Where(pair => pair.Key != key).ToDictionary()), With("StartTime", "soon"), With("SignalID", Guid.NewGuid().ToString()), With("Value", "0.0")];

        foreach (Dictionary<string, string> publication in bad.Append(good))
        {
            // EventDetails holds delimiters, so JoinKeyValuePairs wraps it in braces, and the
            // nested ";" and braces reach the subscriber intact.
            byte[] payload = Encoding.UTF8.GetBytes(publication.JoinKeyValuePairs());
            byte[] frame = [(byte)ServerResponse.UserResponse01, (byte)ServerCommand.UserCommand01, 0, 0, 0, 0, .. payload];
            // The frame is the response code, the command code and a big-endian length at offset
            // 2, then the payload. A 120-byte payload writes 00 00 00 78 there.
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(2), payload.Length);
            peer.GetStream().Write(frame);
        }

        // Waiting for the good alarm is enough, because frames on one connection are handled in
        // order, so every bad one has been handled by then.
        WaitFor(() => m_alarms.Count == 1);

        // Each bad publication gives exactly one "Error: " line. Exception lines start with
        // "Exception: " and are not counted.
        Assert.Equal(bad.Length, m_log.Count(line => line.StartsWith("Error: ")));
        Assert.Equal(good["EventID"], m_alarms.Single().AlarmID.ToString());
        // The two sample rows come first, then the new details stored whole.
        Assert.Equal(["Phase=AG; Distance=12.5 km; Relay={21-1}", "Depth 0.62 pu", "a=1; b={c;d}"], Events().Select(details => details.Details));
    }

    [Fact]
    public void TestConnectionMakesTheRoundTrip()
    {
        StartPublisher();
        m_publisher.TestConnection();
        // With no client connected, the warning is logged before TestConnection returns, so no
        // wait is needed.
        Assert.Equal(1, Count("Warning: No connected clients, cannot send connection test"));

        StartSubscriber();
        // The publisher was started first, so it connects on one of its retries once the
        // subscriber listens.
        WaitFor(() => !m_publisher.ClientConnections.IsEmpty);
        m_publisher.TestConnection();

        // The publisher logs the subscriber's echo, which holds what the subscriber logged of the test message.
        WaitFor(() => Count("processed test response to command UserCommand02: Received ") == 1);
    }

    [Fact]
    public void UnhandledUserCommandsAndResponsesGiveWarnings()
    {
        Connect();
        // 0xD3 is not a named ServerCommand, but the cast still sends it.
        m_subscriber.SendServerCommand((ServerCommand)0xD3, "unknown");
        // An empty payload makes this the 0-byte response the warning names.
        m_publisher.SendUserCommandResponse(m_publisher.ClientConnections.Keys.Single(), ServerResponse.UserResponse01, ServerCommand.UserCommand02, []);

        WaitFor(() => Count("Warning: Received unhandled user command") == 1 && Count("Warning: Received unhandled 0-byte user server response") == 1);
    }

    /// <summary>
    /// Polls for up to 10,000 ms.
    /// </summary>
    private void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000), string.Join("\n", m_log));

    // The signal IDs of the publisher's data source rows, then those its metadata tables name.
    private static IEnumerable<string> SignalIDs(DataPublisher publisher) =>
        publisher.DataSource.Tables["ActiveMeasurements"].Rows.Cast<DataRow>().Select(row => (string)row["SignalID"])
            .Append("metadata:").Concat(Regex.Matches(publisher.MetadataTables, "[0-9a-f-]{36}").Select(match => match.Value).Distinct());

    private static EventDetails[] Events()
    {
        using AdoDataConnection database = new(Settings.Instance);
        // "ID > {0}" with 0 selects every row with a positive ID.
        return new TableOperations<EventDetails>(database).QueryRecordsWhere("ID > {0}", 0).ToArray();
    }

    /// <summary>
    /// Counts log lines containing the text, not the number of occurrences.
    /// </summary>
    private int Count(string text) => m_log.Count(line => line.Contains(text));

    /// <summary>
    /// A signal without a registered key gets MeasurementKey.Undefined's metadata.
    /// </summary>
    private void Queue(params (string SignalID, double Value)[] measurements) =>
        m_publisher.QueueMeasurementsForProcessing(measurements.Select(measurement => new Measurement { Metadata = MeasurementKey.LookUpBySignalID(Guid.Parse(measurement.SignalID)).Metadata, Value = measurement.Value }).ToArray());

    private void StartSubscriber() => m_subscriber = Start(Program.CreateSubscriber("CENTRAL", m_port));

    private void StartPublisher() => m_publisher = Start(Program.CreatePublisher($"localhost:{m_port}", m_dataSource));

    /// <summary>
    /// The publisher retries every second, but starting the subscriber first lets the first connect
    /// attempt find a listener.
    /// </summary>
    private void Connect()
    {
        StartSubscriber();
        StartPublisher();
        WaitFor(() => Count("Successfully sent last archived") == 1 && !m_publisher.ClientConnections.IsEmpty);
    }

    private T Start<T>(T adapter) where T : AdapterBase
    {
        // Lines read "Level: text", which is the form the Count and WaitFor strings match.
        adapter.StatusMessage += (_, e) => m_log.Enqueue($"{e.Argument1}: {e.Argument2}");
        adapter.ProcessException += (_, e) => m_log.Enqueue($"Exception: {e.Argument2}");
        adapter.NewMeasurements += (_, e) => e.Argument.OfType<AlarmMeasurement>().ToList().ForEach(m_alarms.Enqueue);
        adapter.Initialize();
        adapter.Start();
        return adapter;
    }
}
