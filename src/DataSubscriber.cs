/*
 * Receives event publications from a waveApps substation publisher and archives them as event
 * records and alarm measurements. When a connection is established it finds the latest stored
 * event for its SubstationID and sends that event's start ticks with UserCommand00, so the
 * publisher replays only newer events. Each UserResponse01/UserCommand01 payload is a
 * semicolon-separated key=value string. It is parsed, resolved to a local measurement key,
 * inserted into or updated in the EventDetails table, and then published as an AlarmMeasurement.
 * UserResponse02 test responses are logged and echoed back as UserCommand02.
 */
using Gemstone;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using sttp;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static waveAppsDataTransfer.Common;

namespace waveAppsDataTransfer;

/// <summary>
/// Represents a data subscription client for a waveApps STTP-style substation publisher.
/// </summary>
[Description("waveApps Central Subscriber: Client that subscribes to a waveApps compatible IEEE 2664 STTP-style publishing server for streaming data and events.")]
[AdapterProtocol(ProtocolName, "waveApps IEEE 2664 STTP", ProtocolType.Measurement, UIVisibility.Input, false, 11, Application.Datamart)]
[UIAdapterProtocol(ProtocolName, ProtocolName, ".UI.waveAppsDataTransfer.js")]
[UIAdapterProtocol(ProtocolName, ProtocolName, ".UI.waveAppsDataTransferChunk.js")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
public sealed class DataSubscriber : sttp.DataSubscriber
{
    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="DataSubscriber"/>.
    /// </summary>
    public DataSubscriber()
    {
        ConnectionEstablished += DataSubscriber_ConnectionEstablished;
        ReceivedUserCommandResponse += DataSubscriber_ReceivedUserCommandResponse;
        // dataLossInterval here is later replaced by the -1 assigned in Initialize.
        ConnectionString = "port=7260; interface=0.0.0.0; internal=true; useSourcePrefixNames=false; compression=true; autoConnect=true; securityMode=None; receiveInternalMetadata=true; receiveExternalMetadata=false; protocol=waveAppsDataTransfer; dataLossInterval=30.0; OutputMeasurements=FILTER ActiveMeasurements WHERE True";
    }

    #endregion
    
    #region [ Properties ]

    /// <summary>
    /// Gets or sets the substation identifier for the publisher connection associated with this central subscriber instance.
    /// </summary>
    [ConnectionStringParameter, Description("Defines the substation identifier for the publisher connection associated with this central subscriber instance.")]
    public string SubstationID { get; set; } = string.Empty;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initializes <see cref="DataSubscriber"/>.
    /// </summary>
    public override void Initialize()
    {
        // The SubstationID default and the DataLossInterval assignment come after base
        // initialization, so they are the values left in place.
        base.Initialize();

        // Default the substation identifier to the adapter name when it is not defined
        if (!Settings.TryGetValue(nameof(SubstationID), out string substationID) || string.IsNullOrWhiteSpace(substationID))
            SubstationID = Name;
        
        // Disable data loss monitoring
        DataLossInterval = -1;
    }

    /// <summary>
    /// Gets a short one-line status of this <see cref="DataSubscriber"/>.
    /// </summary>
    /// <returns>A short one-line summary of the current status of this <see cref="DataSubscriber"/>.</returns>
    public override string Status
    {
        get
        {
            StringBuilder status = new();

            status.Append(base.Status);
            // Appended after the base status text, with padding that lines the label up with the
            // base's status lines.
            status.AppendLine($"             Substation ID: {SubstationID}");

            return status.ToString();
        }
    }
    
    private void DataSubscriber_ConnectionEstablished(object sender, EventArgs e)
    {
        using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> eventDetailsTable = new(database);
        // Type holds the substation ID written when an event is stored, so this finds this
        // substation's most recent event by start time, or null when none exists.
        EventDetails lastEventDetails = eventDetailsTable.QueryRecords("StartTime DESC", new RecordRestriction("Type = {0}", SubstationID), 1).FirstOrDefault();
        // Sends the ticks as 8 big-endian bytes. With no stored event it sends 0, so the
        // publisher's "StartTime > DateTime(0)" query replays every stored event.
        bool success = SendServerCommand(ServerCommand.UserCommand00, BigEndian.GetBytes(lastEventDetails?.StartTime.Ticks ?? 0L));

        // A failed send is only logged; nothing here retries it.
        if (success)
            OnStatusMessage(MessageLevel.Info, $"Successfully sent last archived event timestamp to waveApps substation publisher \"{SubstationID}\"");
        else
            OnStatusMessage(MessageLevel.Error, $"Failed to send last archived event timestamp to waveApps substation publisher \"{SubstationID}\"");
    }

    private void DataSubscriber_ReceivedUserCommandResponse(object sender, UserCommandArgs e)
    {
        ServerResponse response = e.Response;
        ServerCommand command = e.Command;
        byte[] buffer = e.Buffer;
        int startIndex = e.StartIndex;
        int length = e.Length;
        string message;

        switch (response)
        {
            // The when guard means a UserResponse01 paired with any other command falls through to
            // the default branch.
            case ServerResponse.UserResponse01 when command == ServerCommand.UserCommand01:
            {
                OnStatusMessage(MessageLevel.Info, $"Processing {length:N0}-byte event publication request from waveApps substation publisher");
                
                // Expected payload, as built by the publisher:
                // SignalID=guid;EventID=guid;StartTime=ticks;EndTime=ticks or 0;Value=1.0 or
                // 0.0;EventDetails=text.
                string connectionString = Encoding.UTF8.GetString(buffer, startIndex, length);
                Dictionary<string,string> parameters = connectionString.ParseKeyValuePairs(';', '=');

                // Fields are checked in order, and the first missing or unparsable one logs and
                // returns before anything is stored or published.
                if (!parameters.TryGetValue("SignalID", out string value) || !Guid.TryParse(value, out Guid signalID))
                {
                    OnStatusMessage(MessageLevel.Error, "Cannot process event publication request, failed to parse 'SignalID' parameter");
                    return;
                }

                if (!parameters.TryGetValue("EventID", out value) || !Guid.TryParse(value, out Guid eventID))
                {
                    OnStatusMessage(MessageLevel.Error, "Cannot process event publication request, failed to parse 'EventID' parameter");
                    return;
                }

                if (!parameters.TryGetValue("StartTime", out value) || !Ticks.TryParse(value, out Ticks startTime))
                {
                    OnStatusMessage(MessageLevel.Error, "Cannot process event publication request, failed to parse 'StartTime' parameter");
                    return;
                }

                // An EndTime of "0" parses to zero ticks, meaning the event has not ended yet.
                if (!parameters.TryGetValue("EndTime", out value) || !Ticks.TryParse(value, out Ticks endTime))
                {
                    OnStatusMessage(MessageLevel.Error, "Cannot process event publication request, failed to parse 'EndTime' parameter");
                    return;
                }

                // Invariant culture keeps "1.0" and "0.0" parsing the same under any local number
                // format.
                if (!parameters.TryGetValue("Value", out value) || !double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double eventValue))
                {
                    OnStatusMessage(MessageLevel.Error, "Cannot process event publication request, failed to parse 'Value' parameter");
                    return;
                }

                // Only presence is checked, so an empty EventDetails value is accepted.
                if (!parameters.TryGetValue("EventDetails", out string eventDetails))
                {
                    OnStatusMessage(MessageLevel.Error, "Cannot process event publication request, failed to parse 'EventDetails' parameter");
                    return;
                }

                // Find measurement key for specified signal ID
                MeasurementKey key = MeasurementKey.LookUpBySignalID(signalID);

                // The signal must already exist in the local measurement key cache; otherwise the
                // event is dropped without storing.
                if (key == MeasurementKey.Undefined)
                {
                    OnStatusMessage(MessageLevel.Error, "Failed to process event publication request, cannot find measurement key for specified 'SignalID'");
                    return;
                }

                // Create alarm measurement
                AlarmMeasurement alarmMeasurement = new()
                {
                    Timestamp = DateTime.UtcNow,
                    AlarmTimestamp = eventValue <= 0.0D && endTime > 0L ? endTime : startTime,
                    Value = eventValue,
                    AlarmID = eventID,
                    Metadata = key.Metadata
                };

                using AdoDataConnection database = new(Gemstone.Configuration.Settings.Instance);
                TableOperations<EventDetails> eventDetailsTable = new(database);
                // Looking up by EventGuid lets a replayed start (after a reconnect) update the
                // existing row instead of adding a duplicate.
                EventDetails eventRecord = eventDetailsTable.QueryRecordWhere("EventGuid = {0}", eventID);

                // A Value above zero marks the start of an event and zero or below marks its end,
                // matching the publisher's "1.0"/"0.0".
                if (eventValue > 0.0D)
                {
                    // Signal has asserted a new alarm
                    eventRecord ??= eventDetailsTable.NewRecord();
                    eventRecord.StartTime = startTime;
                    eventRecord.EndTime = endTime;
                    eventRecord.EventGuid = eventID;
                    // Storing the substation ID in Type is what lets the connection handler find
                    // the resume point for this substation.
                    eventRecord.Type = SubstationID;
                    eventRecord.MeasurementID = signalID;
                    eventRecord.Details = eventDetails;
                    eventDetailsTable.AddNewOrUpdateRecord(eventRecord);
                }
                else
                {
                    // Signal has cleared existing alarm, update the EndTime for the record
                    if (eventRecord is null)
                    {
                        // An end with no stored start is not archived, and no alarm measurement is
                        // published for it.
                        OnStatusMessage(MessageLevel.Error, $"Failed to find existing event record \"{eventID}\" to update end of event");
                        return;
                    }

                    eventRecord.EndTime = endTime;
                    eventDetailsTable.UpdateRecord(eventRecord);
                }

                // Published only after the database write succeeds. AlarmTimestamp is the end time
                // for an ending event with nonzero EndTime (Value 0.0, EndTime > 0) and the start
                // time otherwise, while Timestamp is the local receipt time.
                OnNewMeasurements([alarmMeasurement]);
                break;
            }
            case ServerResponse.UserResponse02 when command == ServerCommand.UserCommand02:
            {
                message = $"Received {length:N0}-byte test command response [{response}/{command}] from waveApps substation publisher: {Encoding.UTF8.GetString(buffer, startIndex, length)}";
                OnStatusMessage(MessageLevel.Info, message);
                // Echoes the formatted text back as UserCommand02, which the publisher logs,
                // completing the connection test round trip.
                SendServerCommand(ServerCommand.UserCommand02, message);
                break;
            }
            default:
            {
                // Unrecognized response/command pairs are only logged.
                message = $"Received unhandled {length:N0}-byte user server response {response} for command {command} from waveApps substation publisher";
                OnStatusMessage(MessageLevel.Warning, message);
                break;
            }
        }
    }

    #endregion
}
