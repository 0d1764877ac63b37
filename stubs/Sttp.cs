// Stand-in for the sttp library's publisher and subscriber: only the user command channel, one TCP connection that the publisher opens to the
// listening subscriber. A frame is its code byte(s), a 4-byte big-endian length and the payload. Measurement streaming and metadata exchange are not here.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Gemstone;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace sttp
{
    /// <summary>
    /// Only three user commands are here, with sttp's values. sttp defines UserCommand00 to
    /// UserCommand15 as 0xD0 to 0xDF, alongside its other commands.
    /// </summary>
    public enum ServerCommand : byte
    {
        UserCommand00 = 0xD0,
        UserCommand01 = 0xD1,
        UserCommand02 = 0xD2
    }

    /// <summary>
    /// sttp's UserResponse00 to UserResponse15 run from 0xE0 to 0xEF; only two of them are here.
    /// </summary>
    public enum ServerResponse : byte
    {
        UserResponse01 = 0xE1,
        UserResponse02 = 0xE2
    }

    public class UserCommandArgs(ServerResponse response, ServerCommand command, byte[] buffer, int startIndex, int length) : EventArgs
    {
        public ServerResponse Response { get; } = response;
        public ServerCommand Command { get; } = command;
        public byte[] Buffer { get; } = buffer;
        public int StartIndex { get; } = startIndex;
        public int Length { get; } = length;
    }

    public class SubscriberConnection(Guid clientID, string connectionID, Stream stream)
    {
        public Guid ClientID { get; } = clientID;
        public string ConnectionID { get; } = connectionID;
        internal Stream Stream { get; } = stream;
    }

    internal static class CommandChannel
    {
        public static bool Send(Stream stream, byte[] codes, byte[] payload)
        {
            byte[] frame = new byte[codes.Length + 4 + payload.Length];
            codes.CopyTo(frame, 0);
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(codes.Length), payload.Length);
            payload.CopyTo(frame, codes.Length + 4);

            try
            {
                lock (stream)
                    stream.Write(frame);

                return true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                return false;
            }
        }

        // Hands each frame to handle until the connection ends; an exception from handle is reported, not fatal.
        public static void Receive(Stream stream, int codeLength, Action<byte[], byte[]> handle, Action<Exception> exceptionAction)
        {
            byte[] codes = new byte[codeLength];
            byte[] length = new byte[4];

            while (true)
            {
                byte[] payload;

                try
                {
                    stream.ReadExactly(codes);
                    stream.ReadExactly(length);
                    payload = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                    stream.ReadExactly(payload);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                    return;
                }

                try
                {
                    handle(codes, payload);
                }
                catch (Exception ex)
                {
                    exceptionAction(ex);
                }
            }
        }
    }

    // Connects to commandChannel={server=host:port}, retrying every second until disposed, also after a connection drops.
    public class DataPublisher : AdapterBase
    {
        private volatile bool m_disposed;
        private TcpClient m_client;

        public event EventHandler<EventArgs<Guid, string, string>> ClientConnected;

        public ConcurrentDictionary<Guid, SubscriberConnection> ClientConnections { get; } = new();
        public virtual string MetadataTables { get; set; }

        public override void Start() => new Thread(Connect) { IsBackground = true }.Start();

        public override void Dispose()
        {
            m_disposed = true;
            m_client?.Dispose();
        }

        /// <summary>
        /// The body is empty in this stub, so queued measurements go nowhere unless a subclass
        /// overrides it. The sttp publisher routes them to its subscriptions.
        /// </summary>
        public virtual void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements) { }

        public bool SendUserCommandResponse(Guid clientID, ServerResponse response, ServerCommand command, byte[] data) =>
            ClientConnections.TryGetValue(clientID, out SubscriberConnection connection) && CommandChannel.Send(connection.Stream, [(byte)response, (byte)command], data);

        protected virtual void HandleUserCommand(SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length) { }

        private void Connect()
        {
            string server = Settings["commandChannel"].ParseKeyValuePairs()["server"];
            int colon = server.LastIndexOf(':');

            while (!m_disposed)
            {
                try
                {
                    using TcpClient client = new(server[..colon], int.Parse(server[(colon + 1)..]));
                    m_client = client;

                    if (m_disposed)
                        break;

                    SubscriberConnection connection = new(Guid.NewGuid(), client.Client.RemoteEndPoint.ToString(), client.GetStream());
                    ClientConnections[connection.ClientID] = connection;
                    ClientConnected?.Invoke(this, new EventArgs<Guid, string, string>(connection.ClientID, connection.ClientID.ToString(), connection.ConnectionID));
                    CommandChannel.Receive(connection.Stream, 1, (codes, payload) => HandleUserCommand(connection, (ServerCommand)codes[0], payload, 0, payload.Length), ex => OnProcessException(MessageLevel.Error, ex));
                    ClientConnections.TryRemove(connection.ClientID, out _);
                }
                catch (SocketException)
                {
                }

                if (!m_disposed)
                    Thread.Sleep(1000);
            }
        }
    }

    // Listens on port (interface, default 0.0.0.0); the newest accepted connection is the one commands go to.
    public class DataSubscriber : AdapterBase
    {
        private TcpListener m_listener;
        private Stream m_stream;

        public event EventHandler ConnectionEstablished;
        public event EventHandler<UserCommandArgs> ReceivedUserCommandResponse;

        /// <summary>
        /// Nothing here reads this value. The sttp subscriber restarts its connection when no data
        /// arrives within this many seconds.
        /// </summary>
        public double DataLossInterval { get; set; }

        public override void Start()
        {
            m_listener = new TcpListener(IPAddress.Parse(Settings.GetValueOrDefault("interface", "0.0.0.0")), int.Parse(Settings["port"]));
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            m_listener?.Stop();
            m_stream?.Dispose();
        }

        public bool SendServerCommand(ServerCommand command, byte[] data) => m_stream is { } stream && CommandChannel.Send(stream, [(byte)command], data);

        public bool SendServerCommand(ServerCommand command, string message) => SendServerCommand(command, Encoding.UTF8.GetBytes(message));

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
            }
        }

        private void Receive(TcpClient client)
        {
            using (client)
            {
                Stream stream = m_stream = client.GetStream();

                try
                {
                    ConnectionEstablished?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    OnProcessException(MessageLevel.Error, ex);
                }

                CommandChannel.Receive(stream, 2, (codes, payload) => ReceivedUserCommandResponse?.Invoke(this, new UserCommandArgs((ServerResponse)codes[0], (ServerCommand)codes[1], payload, 0, payload.Length)), ex => OnProcessException(MessageLevel.Error, ex));
                Interlocked.CompareExchange(ref m_stream, null, stream);
            }
        }
    }
}
