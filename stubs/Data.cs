// Stand-in for Gemstone's configuration and data layer: the host-set SQLite connection string and table operations over Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Gemstone.Configuration;
using Microsoft.Data.Sqlite;

namespace Gemstone.Configuration
{
    public class Settings
    {
        public static Settings Instance { get; } = new();

        public string ConnectionString { get; set; }
    }
}

namespace Gemstone.Data
{
    public class AdoDataConnection : IDisposable
    {
        public AdoDataConnection(Settings settings)
        {
            Connection = new SqliteConnection(settings.ConnectionString);
            Connection.Open();
        }

        public SqliteConnection Connection { get; }

        public void Dispose() => Connection.Dispose();
    }
}

namespace Gemstone.Data.Model
{
    public class RecordRestriction(string filterExpression, params object[] parameters)
    {
        public string FilterExpression { get; } = filterExpression;
        public object[] Parameters { get; } = parameters;
    }

    // Table is the type name, columns its public properties, ID the auto-increment key (0 = new).
    public class TableOperations<T>(AdoDataConnection connection) where T : class, new()
    {
        private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties();
        private static readonly string[] s_columns = s_properties.Select(property => property.Name).Where(name => name != "ID").ToArray();

        public T NewRecord() => new();

        public T QueryRecordWhere(string filterExpression, params object[] parameters) => QueryRecords(null, new RecordRestriction(filterExpression, parameters), 1).FirstOrDefault();

        public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object[] parameters) => QueryRecords(null, new RecordRestriction(filterExpression, parameters));

        public IEnumerable<T> QueryRecords(string orderByExpression, RecordRestriction restriction, int limit = -1)
        {
            object[] names = restriction.Parameters.Select((_, index) => (object)$"@p{index}").ToArray();
            using SqliteCommand command = Command($"SELECT * FROM {typeof(T).Name} WHERE {string.Format(restriction.FilterExpression, names)}{(orderByExpression is null ? "" : $" ORDER BY {orderByExpression}")} LIMIT @limit");

            command.Parameters.AddWithValue("@limit", limit);

            for (int index = 0; index < names.Length; index++)
                command.Parameters.AddWithValue((string)names[index], Value(restriction.Parameters[index]));

            List<T> records = [];
            using SqliteDataReader reader = command.ExecuteReader();

            while (reader.Read())
            {
                T record = new();

                foreach (PropertyInfo property in s_properties)
                {
                    int ordinal = reader.GetOrdinal(property.Name);
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                    if (!reader.IsDBNull(ordinal))
                        property.SetValue(record, type == typeof(Guid) ? reader.GetGuid(ordinal) : type == typeof(DateTime) ? reader.GetDateTime(ordinal) : Convert.ChangeType(reader.GetValue(ordinal), type, CultureInfo.InvariantCulture));
                }

                records.Add(record);
            }

            return records;
        }

        public void AddNewOrUpdateRecord(T record)
        {
            if (Convert.ToInt64(typeof(T).GetProperty("ID").GetValue(record)) == 0L)
                Execute($"INSERT INTO {typeof(T).Name} ({string.Join(", ", s_columns)}) VALUES ({string.Join(", ", s_columns.Select(column => $"@{column}"))})", record);
            else
                UpdateRecord(record);
        }

        public void UpdateRecord(T record) => Execute($"UPDATE {typeof(T).Name} SET {string.Join(", ", s_columns.Select(column => $"{column} = @{column}"))} WHERE ID = @ID", record);

        private void Execute(string sql, T record)
        {
            using SqliteCommand command = Command(sql);

            foreach (PropertyInfo property in s_properties)
                command.Parameters.AddWithValue($"@{property.Name}", Value(property.GetValue(record)));

            command.ExecuteNonQuery();
        }

        private SqliteCommand Command(string sql)
        {
            SqliteCommand command = connection.Connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        // A Guid is bound as its lowercase D text so that rows written by plain SQL match.
        private static object Value(object value) => value is Guid guid ? guid.ToString("D") : value ?? DBNull.Value;
    }
}
