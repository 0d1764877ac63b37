using Gemstone;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using sttp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace waveAppsDataTransfer;

/// <summary>
/// Represents a data publication server for waveApps STTP-style subscription connections.
/// </summary>
[Description("waveApps Substation Publisher: Server component that allows waveApps compatible IEEE 2664 STTP-style subscription connections for streaming data and events."), EditorBrowsable(EditorBrowsableState.Always)]
public sealed class DataPublisher : sttp.DataPublisher
{
    #region [ Members ]

    // Fields
    private DataSet m_filteredDataSource;
    /// <summary>
    /// Alarm signal IDs wait here between the thread pool callback that finds them and the single
    /// database pass that looks up their event details; endOfEvent is true when the measurement
    /// value was zero.
    /// </summary>
    private readonly ConcurrentQueue<(Guid signalID, bool endOfEvent)> m_alarmEvents;
    /// <summary>
    /// Runs ProcessAlarmEvents at most once at a time; a request made while it is already running
    /// is folded into another pass, so items queued mid-run are still drained.
    /// </summary>
    private readonly LongSynchronizedOperation m_processAlarmEvents;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="DataPublisher"/>.
    /// </summary>
    public DataPublisher()
    {
        ClientConnected += DataPublisher_ClientConnected;
        ConnectionString = "commandChannel={server=publisher.example:7260; interface=0.0.0.0}; InputMeasurementKeys=FILTER ActiveMeasurements WHERE SignalType='ALRM'";
        m_alarmEvents = new ConcurrentQueue<(Guid, bool)>();
        // Exceptions thrown by ProcessAlarmEvents are reported as process exceptions rather than
        // lost on the worker thread.
        m_processAlarmEvents = new LongSynchronizedOperation(ProcessAlarmEvents, ex => OnProcessException(MessageLevel.Error, ex));
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets <see cref="DataSet"/> based data source available to <see cref="sttp.DataPublisher"/>.
    /// </summary>
    public override DataSet DataSource
    {
        // Returns only the filtered copy built by the setter, never the full data source that was
        // assigned.
        get => m_filteredDataSource;
        set 
        {
            // A null source clears the filtered copy; filtering would fail on a missing
            // ActiveMeasurements table.
            if (value is null)
            {
                m_filteredDataSource = null;
                return;
            }

            // With no input keys this yields the empty GUID, so the IN list stays valid and
            // matches no rows instead of failing to parse.
            string signalIDs = GetInputSignalIDs();
            DataTable activeMeasurements = value.Tables["ActiveMeasurements"];
            DataRow[] filteredRows = activeMeasurements.Select($"SignalID IN ({signalIDs})");

            DataSet filteredDataSet = new(value.DataSetName);
            // Clone copies the schema only, so ImportRow below adds just the alarm rows the
            // publisher was configured for.
            filteredDataSet.Tables.Add(activeMeasurements.Clone());
            DataTable filteredMeasurements = filteredDataSet.Tables["ActiveMeasurements"];

            foreach (DataRow row in filteredRows)
                filteredMeasurements.ImportRow(row);

            m_filteredDataSource = filteredDataSet;
        }
    }

    /// <summary>
    /// Gets or sets primary keys of input measurements the <see cref="sttp.DataPublisher"/> expects, if any.
    /// </summary>
    /// <remarks>
    /// Keys are updated to internal reference in the <see cref="sttp.DataPublisher"/>.
    /// </remarks>
    public override MeasurementKey[] InputMeasurementKeys
    {
        get => base.InputMeasurementKeys;
        set
        {
            // Base keys are set first because GetFilteredMetadataTables reads InputMeasurementKeys
            // back to build its filter.
            base.InputMeasurementKeys = value;

            if (value is null)
                return;

            // Metadata sent to subscribers is narrowed to the devices, measurements and phasors
            // behind the current input keys, so it is rebuilt whenever the keys change.
            MetadataTables = GetFilteredMetadataTables();
        }
    }

    /// <summary>
    /// Gets or sets list of tables and columns used for metadata synchronization.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override string MetadataTables
    {
        get => base.MetadataTables;
        set => base.MetadataTables = value;
    }

    #endregion
    
    #region [ Methods ]

    /// <summary>
    /// Initializes the <see cref="DataPublisher"/>.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        // Rebuilt after base initialization so the filter uses the input keys as parsed from the
        // connection string.
        MetadataTables = GetFilteredMetadataTables();
    }

    /// <summary>
    /// Handles any pre-registered or custom user command received from a client, after receipt of
    /// the <see cref="ServerCommand.UserCommand00"/> command code and the associated assigned user
    /// command.
    /// </summary>
    /// <param name="connection">Client connection.</param>
    /// <param name="command">User defined command.</param>
    /// <param name="buffer">Binary buffer that contains associated data for user command.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> where user data exists.</param>
    /// <param name="length">Length of data in <paramref name="buffer"/> that pertains to the user command.</param>
    protected override void HandleUserCommand(SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length)
    {
        switch (command)
        {
            case ServerCommand.UserCommand00:
            {
                // Publishing substation received command to last archived timestamp for which events were
                // published to the waveApps central subscriber so we can resume publishing from that point
                Debug.Assert(length >= 8, "Expected at least 8 bytes for tick value in UserCommand00");

                // The subscriber sends the start ticks of the newest event it has stored, or 0
                // when it has none, which replays every stored event.
                long lastTicks = BigEndian.ToInt64(buffer, startIndex);

                using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
                TableOperations<EventDetails> eventDetailsTable = new(database);
                // Strictly greater than, so the event the subscriber already holds is not sent
                // again.
                IEnumerable<EventDetails> eventDetails = eventDetailsTable.QueryRecordsWhere("StartTime > {0}", new DateTime(lastTicks, DateTimeKind.Utc));
                
                foreach (EventDetails details in eventDetails)
                {
                    if (details is null)
                        continue;

                    // Return all events since last archived event
                    SendEventPublication(details, false);

                    // An event that already ended is sent twice, once as raised and once as
                    // cleared, so the subscriber records the start and then the end.
                    if (details.EndTime is { Ticks: > 0L })
                        SendEventPublication(details, true);
                }

                break;
            }
            case ServerCommand.UserCommand02:
            {
                // Publishing substation received test command response from waveApps central subscriber
                OnStatusMessage(MessageLevel.Info, $"waveApps central subscriber \"{connection.ConnectionID}\" processed test response to command {command}: {Encoding.UTF8.GetString(buffer, startIndex, length)}");
                break;
            }
            default:
            {
                OnStatusMessage(MessageLevel.Warning, $"Received unhandled user command {command} from client {connection.ConnectionID}");
                break;
            }
        }
    }

    [AdapterCommand("Tests the connection by sending a command response to the first, only expected, connected client.")]
    public void TestConnection()
    {
        // Only the first connection is used; with several subscribers connected, the others never
        // receive the test.
        Guid firstClientID = ClientConnections.Keys.FirstOrDefault();

        if (firstClientID != Guid.Empty)
        {
            string message = $"Connection Test ({DateTime.Now:O})";
            bool success = SendUserCommandResponse(firstClientID, ServerResponse.UserResponse02, ServerCommand.UserCommand02, Encoding.UTF8.GetBytes(message));
            
            if (success)
                OnStatusMessage(MessageLevel.Info, $"Connection test command response sent to first connected client: {message}");
            else
                OnStatusMessage(MessageLevel.Error, $"Failed to send connection test command response to first connected client: {message}");
        }
        else
        {
            OnStatusMessage(MessageLevel.Warning, "No connected clients, cannot send connection test command response");
        }
    }

    private void DataPublisher_ClientConnected(object sender, EventArgs<Guid, string, string> e)
    {
        string clientID = e.Argument2;
        string connectionID = e.Argument3;
        
        OnStatusMessage(MessageLevel.Info, $"waveApps central subscriber client \"{clientID}\" connected: {connectionID}");
    }

    /// <summary>
    /// Queues a collection of measurements for processing.
    /// </summary>
    /// <param name="measurements">Measurements to queue for processing.</param>
    /// <remarks>
    /// Alarm events are detected on a thread pool thread so that the calling thread is not blocked.
    /// </remarks>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        // A list is taken once so the measurements can be both passed to the base class and
        // scanned later on the worker thread without enumerating the source twice.
        IList<IMeasurement> measurementList = measurements as IList<IMeasurement> ?? measurements?.ToList() ?? [];

        // Exit if no measurements were sent
        if (measurementList.Count == 0)
            return;

        // Pass measurements through base class
        base.QueueMeasurementsForProcessing(measurementList);

        // Start a new thread for the remaining operations since we don't want these operations to block the
        // real-time processing threads that called into this method
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Look for any alarm events in the measurements
                IEnumerable<(Guid signalID, bool endOfEvent)> alarmMeasurements = measurementList
                    .Where(measurement => measurement.Metadata.Key.Source.Equals("EVENT", StringComparison.OrdinalIgnoreCase))
                    .Select(measurement => (measurement.ID, Math.Abs(measurement.AdjustedValue - 0.0D) < double.Epsilon));

                foreach ((Guid signalID, bool endOfEvent) in alarmMeasurements)
                {
                    // Queue events that require lookup in database
                    m_alarmEvents.Enqueue((signalID, endOfEvent));
                }

                // Start operation to handle database queries
                if (!m_alarmEvents.IsEmpty)
                    m_processAlarmEvents.RunAsync();
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Error, new InvalidOperationException($"Failed to queue alarm events: {ex.Message}", ex));
            }
        });
    }

    private void ProcessAlarmEvents()
    {
        // The queue is drained into a local list first so that one database connection serves the
        // whole batch.
        List<(Guid SignalID, bool EndOfEvent)> alarmEvents = [];

        while (m_alarmEvents.TryDequeue(out (Guid SignalID, bool EndOfEvent) alarmEvent))
            alarmEvents.Add(alarmEvent);

        if (alarmEvents.Count == 0)
            return;

        // Query database for event details associated with alarm signal IDs
        using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> eventDetailsTable = new(database);

        foreach ((Guid signalID, bool endOfEvent) in alarmEvents)
        {
            // The latest event record (by start time) is taken per signal ID; an alarm without a
            // stored event is logged and skipped, not sent.
            EventDetails eventDetails = eventDetailsTable.QueryRecords("StartTime DESC", new RecordRestriction("MeasurementID = {0}", signalID), 1).FirstOrDefault();

            if (eventDetails is null)
            {
                OnStatusMessage(MessageLevel.Warning, $"Measurement with SignalID \"{signalID}\" triggered an alarm event, but no matching event details were found in the database");
                continue;
            }

            SendEventPublication(eventDetails, endOfEvent);
        }
    }

    /// <summary>
    /// Renders a quoted, comma-separated GUID list for SQL IN clauses, for example 'a…','b…'.
    /// </summary>
    private string GetInputSignalIDs() =>
        InputMeasurementKeys is { Length: > 0 } ?
            string.Join(',', InputMeasurementKeys.Select(key => $"'{key.SignalID:D}'")) :
            $"'{Guid.Empty:D}'"
        ;

    private string GetFilteredMetadataTables()
    {
        string signalIDs = GetInputSignalIDs();

        // Devices and phasors are included only when at least one of their measurements is in the
        // input set, so the subscriber receives no unrelated metadata.
        return
            $"""
            SELECT UniqueID, OriginalSource, IsConcentrator, Acronym, Name, AccessID, ParentAcronym, CompanyAcronym, VendorAcronym, VendorDeviceName, Longitude, Latitude, InterconnectionName, ContactList, Enabled, UpdatedOn
              FROM DeviceDetail
              WHERE IsConcentrator = 0 AND EXISTS (
                SELECT 1
                  FROM MeasurementDetail
                  WHERE MeasurementDetail.DeviceAcronym = DeviceDetail.Acronym AND 
                        MeasurementDetail.SignalID IN ({signalIDs}));
            SELECT DeviceAcronym, ID, SignalID, PointTag, AlternateTag, SignalReference, SignalAcronym, PhasorSourceIndex, Description, Internal, Enabled, UpdatedOn
              FROM MeasurementDetail
              WHERE SignalID IN ({signalIDs});
            SELECT ID, DeviceAcronym, Label, Type, Phase, PrimaryVoltageID, SecondaryVoltageID, SourceIndex, BaseKV, UpdatedOn
              FROM PhasorDetail
              WHERE EXISTS (
                SELECT 1
                  FROM MeasurementDetail
                  WHERE MeasurementDetail.DeviceAcronym = PhasorDetail.DeviceAcronym AND
                        MeasurementDetail.SignalID IN ({signalIDs}));
            SELECT TOP 1 Version AS VersionNumber
              FROM VersionInfo AS SchemaVersion
            """;
    }

    private void SendEventPublication(EventDetails eventDetails, bool isEndOfEvent)
    {
        // Events go to the first connected client only; with no client the event is logged and
        // dropped, and the only resend is the replay requested on reconnect.
        Guid firstClientID = ClientConnections.Keys.FirstOrDefault();

        if (firstClientID != Guid.Empty)
        {
            Dictionary<string, string> parameters = new()
            {
                ["SignalID"] = eventDetails.MeasurementID.ToString(),
                ["EventID"] = eventDetails.EventGuid.ToString(),
                ["StartTime"] = eventDetails.StartTime.Ticks.ToString(),
                ["EndTime"] = eventDetails.EndTime?.Ticks.ToString() ?? "0",
                ["Value"] = isEndOfEvent ? "0.0" : "1.0",
                ["EventDetails"] = eventDetails.Details,
            };
            
            // The fields are sent as a semicolon-separated key=value string; the subscriber parses
            // it back with the same separators.
            string message = parameters.JoinKeyValuePairs(';', '=');
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            bool success = SendUserCommandResponse(firstClientID, ServerResponse.UserResponse01, ServerCommand.UserCommand01, buffer);

            if (success)
                OnStatusMessage(MessageLevel.Info, $"Published \"{eventDetails.Type}\" event for measurement with signal ID \"{eventDetails.MeasurementID}\" and event ID \"{eventDetails.EventGuid}\"");
            else
                OnStatusMessage(MessageLevel.Error, $"Failed to publish \"{eventDetails.Type}\" event for measurement with signal ID \"{eventDetails.MeasurementID}\" and event ID \"{eventDetails.EventGuid}\"");
        }
        else
        {
            OnStatusMessage(MessageLevel.Warning, "No connected clients, cannot send event publication");
        }
    }

    #endregion
}
