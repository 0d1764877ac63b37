// Stand-in for Gemstone.Timeseries: measurements, measurement keys, the event details model, adapter attributes and the adapter base.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using Gemstone;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;

namespace Gemstone.Timeseries
{
    public interface IMeasurement
    {
        Guid ID { get; }
        MeasurementMetadata Metadata { get; }
        double AdjustedValue { get; }
    }

    public class MeasurementMetadata(MeasurementKey key)
    {
        public MeasurementKey Key { get; } = key;
    }

    public class MeasurementKey
    {
        private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_keys = new();

        private MeasurementKey(Guid signalID, string source)
        {
            SignalID = signalID;
            Source = source;
            Metadata = new MeasurementMetadata(this);
        }

        public static MeasurementKey Undefined { get; } = new(Guid.Empty, "__");

        public Guid SignalID { get; }
        public string Source { get; }
        public MeasurementMetadata Metadata { get; }

        public static MeasurementKey LookUpBySignalID(Guid signalID) => s_keys.TryGetValue(signalID, out MeasurementKey key) ? key : Undefined;

        // Registers the key from its "SOURCE:ID" text, as the host does for each active measurement.
        public static MeasurementKey CreateOrUpdate(Guid signalID, string value) => s_keys[signalID] = new MeasurementKey(signalID, value.Split(':')[0]);
    }

    public class Measurement : IMeasurement
    {
        public MeasurementMetadata Metadata { get; set; }
        public Guid ID => Metadata.Key.SignalID;
        public Ticks Timestamp { get; set; }
        public double Value { get; set; }
        /// <summary>
        /// Here this is the raw value. Gemstone's measurement applies the metadata's multiplier and
        /// adder.
        /// </summary>
        public double AdjustedValue => Value;
    }

    public class AlarmMeasurement : Measurement
    {
        public Ticks AlarmTimestamp { get; set; }
        public Guid AlarmID { get; set; }
    }
}

namespace Gemstone.Timeseries.Model
{
    public class EventDetails
    {
        public int ID { get; set; }
        public Guid EventGuid { get; set; }
        public Guid MeasurementID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Type { get; set; }
        public string Details { get; set; }
    }
}

namespace Gemstone.Timeseries.Adapters
{
    public enum ProtocolType { Measurement }

    public enum UIVisibility { Input }

    public enum Application { Datamart }

    [AttributeUsage(AttributeTargets.Method)]
    public class AdapterCommandAttribute : Attribute
    {
        /// <summary>
        /// The description is discarded here, while Gemstone keeps it on the attribute.
        /// </summary>
        public AdapterCommandAttribute(string description) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConnectionStringParameterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public class AdapterProtocolAttribute : Attribute
    {
        public AdapterProtocolAttribute(string acronym, string name, ProtocolType type, UIVisibility visibility, bool supportsConnectionTest, int loadOrder, Application application) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UIAdapterProtocolAttribute : Attribute
    {
        public UIAdapterProtocolAttribute(string acronym, string assemblyName, string resourceName)
        {
            AssemblyName = assemblyName;
            ResourceName = resourceName;
        }

        public string AssemblyName { get; }
        public string ResourceName { get; }
    }

    // One base under both sttp adapters: settings, status, lifetime and the host's events.
    public abstract class AdapterBase : IDisposable
    {
        public event EventHandler<EventArgs<MessageLevel, string>> StatusMessage;
        public event EventHandler<EventArgs<MessageLevel, Exception>> ProcessException;
        public event EventHandler<EventArgs<ICollection<IMeasurement>>> NewMeasurements;

        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public Dictionary<string, string> Settings { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
        public virtual DataSet DataSource { get; set; }
        public virtual MeasurementKey[] InputMeasurementKeys { get; set; }
        /// <summary>
        /// Status here is only the name line; Gemstone's adapter status reports more of the
        /// adapter's state.
        /// </summary>
        public virtual string Status => $"              Adapter name: {Name}{Environment.NewLine}";

        // Parses the connection string and sets each [ConnectionStringParameter] property from the same-named setting.
        public virtual void Initialize()
        {
            Settings = ConnectionString.ParseKeyValuePairs();

            foreach (PropertyInfo property in GetType().GetProperties())
            {
                if (property.IsDefined(typeof(ConnectionStringParameterAttribute)) && Settings.TryGetValue(property.Name, out string value))
                    property.SetValue(this, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
        }

        public abstract void Start();

        public abstract void Dispose();

        protected void OnStatusMessage(MessageLevel level, string status) => StatusMessage?.Invoke(this, new EventArgs<MessageLevel, string>(level, status));

        protected void OnProcessException(MessageLevel level, Exception exception) => ProcessException?.Invoke(this, new EventArgs<MessageLevel, Exception>(level, exception));

        protected void OnNewMeasurements(ICollection<IMeasurement> measurements) => NewMeasurements?.Invoke(this, new EventArgs<ICollection<IMeasurement>>(measurements));
    }
}
