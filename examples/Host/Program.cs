// Stands in for the host program: starts one adapter over its own SQLite database and reads typed commands.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.StringExtensions;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Microsoft.Data.Sqlite;
using waveAppsDataTransfer;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        // Any first argument other than "subscriber" selects the publisher form.
        bool isSubscriber = args.FirstOrDefault() == "subscriber";

        // A subscriber needs a port, a database and a name, and a publisher needs host:port and a
        // database. For example, "subscriber 7000 a.db CENTRAL x.sql" passes the check with 4
        // required and leaves x.sql as an extra SQL file.
        if (args.Length < (isSubscriber ? 4 : 3))
        {
            Console.Error.WriteLine("usage: Host subscriber <port> <database> <name> [sql...] | Host publisher <host:port> <database> [sql...]");
            return 1;
        }

        // The database is the third argument in both forms, and any arguments after the fixed ones
        // are SQL files. This call also points Settings.Instance at that file, which the
        // measurement handler below relies on.
        DataSet dataSource = OpenDatabase(args[2], args.Skip(isSubscriber ? 4 : 3));
        AdapterBase adapter = isSubscriber ? CreateSubscriber(args[3], int.Parse(args[1])) : CreatePublisher(args[1], dataSource);

        adapter.StatusMessage += (_, e) => Console.WriteLine($"[{e.Argument1}] {e.Argument2}");
        adapter.ProcessException += (_, e) => Console.WriteLine($"[{e.Argument1}] exception: {e.Argument2.Message}");
        adapter.NewMeasurements += (_, e) =>
        {
            using AdoDataConnection database = new(Settings.Instance);

            // A value of 0 prints as cleared and any other value as raised. When no EventDetails
            // row has that EventGuid, the lookup gives null and the details print empty.
            foreach (AlarmMeasurement alarm in e.Argument.OfType<AlarmMeasurement>())
                Console.WriteLine($"ALARM {(alarm.Value == 0.0D ? "cleared" : "raised")}: event {alarm.AlarmID} at {(DateTime)alarm.AlarmTimestamp:yyyy-MM-dd HH:mm:ss.fff}, details \"{new TableOperations<EventDetails>(database).QueryRecordWhere("EventGuid = {0}", alarm.AlarmID)?.Details}\"");
        };
        // Initialize must run before Start: it parses the connection string into Settings, and
        // Start reads port or commandChannel from there.
        adapter.Initialize();
        adapter.Start();

        for (string line = Console.ReadLine(); line is not null; line = Console.ReadLine())
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Finds a public method marked [AdapterCommand] whose name equals the first word,
            // ignoring case. An empty line has no first word and matches nothing.
            MethodInfo command = adapter.GetType().GetMethods().FirstOrDefault(method => method.IsDefined(typeof(AdapterCommandAttribute)) && method.Name.Equals(words.FirstOrDefault(), StringComparison.OrdinalIgnoreCase));

            // "status" is tested before commands. A found command is invoked with no arguments.
            if (words is ["status"])
                Console.Write(adapter.Status);
            else if (command is not null)
                command.Invoke(adapter, null);
            else if (words is ["measurement", string signalID, string value] && adapter is DataPublisher publisher)
                publisher.QueueMeasurementsForProcessing([new Measurement { Metadata = MeasurementKey.LookUpBySignalID(Guid.Parse(signalID)).Metadata, Value = double.Parse(value) }]);
        }

        adapter.Dispose();
        return 0;
    }

    // Runs the schema and the given SQL files, then loads the active measurements and one key a row.
    public static DataSet OpenDatabase(string database, IEnumerable<string> sqlFiles)
    {
        // Every later AdoDataConnection built from Settings.Instance, in the host or in the tests,
        // opens this file.
        Settings.Instance.ConnectionString = $"Data Source={database}";
        using AdoDataConnection connection = new(Settings.Instance);
        using SqliteCommand command = connection.Connection.CreateCommand();

        // Every .sql file in the Database folder beside the executable runs first. Then the
        // caller's files run in the order given, each sent whole as one command text.
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Database"), "*.sql").Concat(sqlFiles))
        {
            command.CommandText = File.ReadAllText(file);
            command.ExecuteNonQuery();
        }

        DataSet dataSource = new();
        DataTable activeMeasurements = dataSource.Tables.Add("ActiveMeasurements");
        command.CommandText = "SELECT ID, SignalID, SignalType FROM ActiveMeasurements";

        using (SqliteDataReader reader = command.ExecuteReader())
            activeMeasurements.Load(reader);

        foreach (DataRow row in activeMeasurements.Rows)
            MeasurementKey.CreateOrUpdate(Guid.Parse((string)row["SignalID"]), (string)row["ID"]);

        return dataSource;
    }

    // Resolves the publisher's input filter against the data source and sets the keys before the data source.
    public static DataPublisher CreatePublisher(string server, DataSet dataSource)
    {
        DataPublisher publisher = new() { Name = "SUBSTATION" };
        // The doubled braces write literal ones. Server "localhost:7000" appends ";
        // commandChannel={server=localhost:7000}", which parses back to the nested string
        // "server=localhost:7000".
        publisher.ConnectionString += $"; commandChannel={{server={server}}}";

        // InputMeasurementKeys must already be in the connection string as "FILTER <table> WHERE
        // <expression>". For "FILTER ActiveMeasurements WHERE SignalType = 'X'", group 1 is
        // ActiveMeasurements and group 2 is "SignalType = 'X'".
        Match filter = Regex.Match(publisher.ConnectionString.ParseKeyValuePairs()["InputMeasurementKeys"], @"FILTER (\w+) WHERE (.+)");
        // DataTable.Select evaluates the expression over the loaded rows. A row whose key was
        // never registered maps to MeasurementKey.Undefined.
        publisher.InputMeasurementKeys = dataSource.Tables[filter.Groups[1].Value].Select(filter.Groups[2].Value).Select(row => MeasurementKey.LookUpBySignalID(Guid.Parse((string)row["SignalID"]))).ToArray();
        publisher.DataSource = dataSource;

        return publisher;
    }

    public static DataSubscriber CreateSubscriber(string name, int port)
    {
        DataSubscriber subscriber = new() { Name = name };
        subscriber.ConnectionString += $"; port={port}; interface=127.0.0.1";
        return subscriber;
    }
}
