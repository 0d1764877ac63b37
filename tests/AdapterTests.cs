using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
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

// Each test starts from a new database holding the schema and the host's substation sample, with the adapters made as the host makes them.
public sealed class AdapterTests : IDisposable
{
    private static readonly Guid s_alarm1 = Guid.Parse("3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f01");
    private static readonly Guid s_alarm2 = Guid.Parse("3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f02");
    private static readonly Guid s_frequency = Guid.Parse("3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f03");
    private static readonly Guid s_event1 = Guid.Parse("c41d9e27-5b3a-4f68-8d0e-2a7b6c9e4d11");
    private static readonly Guid s_event2 = Guid.Parse("c41d9e27-5b3a-4f68-8d0e-2a7b6c9e4d12");

    private readonly string m_database = Path.GetTempFileName();
    private readonly DataSet m_dataSource;
    private readonly int m_port;
    private readonly ConcurrentQueue<string> m_log = new();
    private readonly ConcurrentQueue<AlarmMeasurement> m_alarms = new();
    private DataSubscriber m_subscriber;
    private DataPublisher m_publisher;

    public AdapterTests()
    {
        m_dataSource = Program.OpenDatabase(m_database, [Path.Combine(AppContext.BaseDirectory, "substation.sql")]);
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        m_port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    public void Dispose()
    {
        m_publisher?.Dispose();
        m_subscriber?.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(m_database);
    }

    [Fact]
    public void PublisherNarrowsDataSourceAndMetadataToInputKeys()
    {
        DataPublisher publisher = Program.CreatePublisher($"localhost:{m_port}", m_dataSource);
        publisher.Initialize();

        Assert.Equal([s_alarm1.ToString(), s_alarm2.ToString()], SignalIDs(publisher));

        publisher.InputMeasurementKeys = [];
        publisher.DataSource = m_dataSource;

        Assert.Empty(publisher.DataSource.Tables["ActiveMeasurements"].Rows);
        Assert.Equal([Guid.Empty.ToString()], SignalIDs(publisher));
    }

    [Fact]
    public void SubscriberTakesSubstationIDFromSettingElseName()
    {
        DataSubscriber configured = Program.CreateSubscriber("CENTRAL", m_port);
        configured.ConnectionString += "; SubstationID=SUB7";
        DataSubscriber unconfigured = Program.CreateSubscriber("CENTRAL", m_port);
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

        foreach (UIAdapterProtocolAttribute attribute in attributes)
        {
            using Stream resource = Assembly.Load(attribute.AssemblyName).GetManifestResourceStream(attribute.AssemblyName + attribute.ResourceName);
            Assert.True(resource?.Length > 0, attribute.ResourceName);
        }
    }

    [Fact]
    public void SubscriberGetsMissedEventsOnConnectAndNotAgainAfterReconnect()
    {
        Connect();
        WaitFor(() => m_alarms.Count == 3);

        Assert.Equal([(s_event1, 1.0D, new DateTime(2026, 11, 2, 8, 15, 30, 250)), (s_event2, 1.0D, new DateTime(2026, 11, 3, 14, 2, 11)), (s_event2, 0.0D, new DateTime(2026, 11, 3, 14, 2, 13, 500))],
            m_alarms.Select(alarm => (alarm.AlarmID, alarm.Value, (DateTime)alarm.AlarmTimestamp)));
        Assert.Equal([("CENTRAL", "Phase=AG; Distance=12.5 km; Relay={21-1}"), ("CENTRAL", "Depth 0.62 pu")], Events().Select(details => (details.Type, details.Details)));

        // The publisher handles the echo after the replay request; its test response then reaches the subscriber after anything replayed.
        m_publisher.Dispose();
        m_publisher = Start(Program.CreatePublisher($"localhost:{m_port}", m_dataSource));
        WaitFor(() => Count("Successfully sent last archived") == 2);
        m_subscriber.SendServerCommand(ServerCommand.UserCommand02, "after replay request");
        WaitFor(() => Count("processed test response") == 1);
        m_publisher.TestConnection();
        WaitFor(() => Count("Info: Received ") == 1);

        Assert.Equal(3, m_alarms.Count);
    }

    [Fact]
    public void PublisherPublishesLiveAlarmEvents()
    {
        Connect();
        WaitFor(() => m_alarms.Count == 3);
        Guid alarmWithoutEvent = Guid.NewGuid();
        MeasurementKey.CreateOrUpdate(alarmWithoutEvent, "EVENT:99");

        Queue((s_frequency, 1.0D), (alarmWithoutEvent, 1.0D));
        WaitFor(() => Count($"Warning: Measurement with SignalID \"{alarmWithoutEvent}\"") == 1);
        Assert.Equal(0, Count(s_frequency.ToString()));

        Queue((s_alarm1, 1.0D));
        WaitFor(() => m_alarms.Count == 4);
        Queue((s_alarm1, 0.0D));
        WaitFor(() => m_alarms.Count == 5);

        Assert.Equal([(s_event1, 1.0D), (s_event1, 0.0D)], m_alarms.Skip(3).Select(alarm => (alarm.AlarmID, alarm.Value)));
    }

    [Fact]
    public void SubscriberRejectsBadPublicationsAndStoresGoodOnesWhole()
    {
        m_subscriber = Start(Program.CreateSubscriber("CENTRAL", m_port));
        using TcpClient peer = new();
        peer.Connect(IPAddress.Loopback, m_port);

        Dictionary<string, string> good = new() { ["SignalID"] = s_alarm1.ToString(), ["EventID"] = Guid.NewGuid().ToString(), ["StartTime"] = "639000000000000000", ["EndTime"] = "0", ["Value"] = "1.0", ["EventDetails"] = "a=1; b={c;d}" };
        List<Dictionary<string, string>> bad = good.Keys.Select(key => good.Where(pair => pair.Key != key).ToDictionary()).ToList();
        bad.Add(new Dictionary<string, string>(good) { ["StartTime"] = "soon" });
        bad.Add(new Dictionary<string, string>(good) { ["SignalID"] = Guid.NewGuid().ToString() });
        bad.Add(new Dictionary<string, string>(good) { ["Value"] = "0.0" });

        foreach (Dictionary<string, string> publication in bad.Append(good))
        {
            byte[] payload = Encoding.UTF8.GetBytes(publication.JoinKeyValuePairs());
            byte[] frame = [(byte)ServerResponse.UserResponse01, (byte)ServerCommand.UserCommand01, 0, 0, 0, 0, .. payload];
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(2), payload.Length);
            peer.GetStream().Write(frame);
        }

        WaitFor(() => m_alarms.Count == 1);

        Assert.Equal(bad.Count, m_log.Count(line => line.StartsWith("Error: ")));
        Assert.Equal(good["EventID"], m_alarms.Single().AlarmID.ToString());
        Assert.Equal(3, Events().Length);
        Assert.Equal("a=1; b={c;d}", Events().Single(details => details.EventGuid == m_alarms.Single().AlarmID).Details);
    }

    [Fact]
    public void TestConnectionMakesTheRoundTrip()
    {
        m_publisher = Start(Program.CreatePublisher($"localhost:{m_port}", m_dataSource));
        m_publisher.TestConnection();
        Assert.Equal(1, Count("Warning: No connected clients, cannot send connection test"));

        m_subscriber = Start(Program.CreateSubscriber("CENTRAL", m_port));
        WaitFor(() => !m_publisher.ClientConnections.IsEmpty);
        m_publisher.TestConnection();

        // The publisher logs the subscriber's echo, which holds what the subscriber logged of the test message.
        WaitFor(() => Count("processed test response to command UserCommand02: Received 51-byte test command response [UserResponse02/UserCommand02] from waveApps substation publisher: Connection Test (") == 1);
    }

    [Fact]
    public void UnhandledUserCommandsAndResponsesGiveWarnings()
    {
        Connect();
        m_subscriber.SendServerCommand((ServerCommand)0xD3, "unknown");
        m_publisher.SendUserCommandResponse(m_publisher.ClientConnections.Keys.Single(), ServerResponse.UserResponse01, ServerCommand.UserCommand02, []);

        WaitFor(() => Count("Warning: Received unhandled user command") == 1 && Count("Warning: Received unhandled 0-byte user server response UserResponse01 for command UserCommand02") == 1);
    }

    private void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000), string.Join("\n", m_log));

    private static string[] SignalIDs(DataPublisher publisher)
    {
        string[] metadataSignalIDs = Regex.Matches(publisher.MetadataTables, "[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}").Select(match => match.Value).Distinct().Order().ToArray();
        string[] dataSourceSignalIDs = publisher.DataSource.Tables["ActiveMeasurements"].Rows.Cast<DataRow>().Select(row => (string)row["SignalID"]).Order().ToArray();

        return dataSourceSignalIDs.Length == 0 || dataSourceSignalIDs.SequenceEqual(metadataSignalIDs) ? metadataSignalIDs : dataSourceSignalIDs.Append("differs from metadata").ToArray();
    }

    private static EventDetails[] Events()
    {
        using AdoDataConnection database = new(Settings.Instance);
        return new TableOperations<EventDetails>(database).QueryRecordsWhere("ID > {0}", 0).ToArray();
    }

    private int Count(string text) => m_log.Count(line => line.Contains(text));

    private void Queue(params (Guid SignalID, double Value)[] measurements) =>
        m_publisher.QueueMeasurementsForProcessing(measurements.Select(measurement => new Measurement { Metadata = MeasurementKey.LookUpBySignalID(measurement.SignalID).Metadata, Value = measurement.Value }).ToArray());

    private void Connect()
    {
        m_subscriber = Start(Program.CreateSubscriber("CENTRAL", m_port));
        m_publisher = Start(Program.CreatePublisher($"localhost:{m_port}", m_dataSource));
        WaitFor(() => Count("Successfully sent last archived") == 1 && !m_publisher.ClientConnections.IsEmpty);
    }

    private T Start<T>(T adapter) where T : AdapterBase
    {
        adapter.StatusMessage += (_, e) => m_log.Enqueue($"{e.Argument1}: {e.Argument2}");
        adapter.ProcessException += (_, e) => m_log.Enqueue($"Exception: {e.Argument2}");
        adapter.NewMeasurements += (_, e) => e.Argument.OfType<AlarmMeasurement>().ToList().ForEach(m_alarms.Enqueue);
        adapter.Initialize();
        adapter.Start();
        return adapter;
    }
}
