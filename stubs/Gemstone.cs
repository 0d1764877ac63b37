// Stand-in for the Gemstone core library: event arguments, big-endian bytes, ticks, key-value strings, message levels and the synchronized operation.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Gemstone
{
    public class EventArgs<T>(T argument) : EventArgs
    {
        public T Argument { get; } = argument;
    }

    public class EventArgs<T1, T2>(T1 argument1, T2 argument2) : EventArgs
    {
        public T1 Argument1 { get; } = argument1;
        public T2 Argument2 { get; } = argument2;
    }

    public class EventArgs<T1, T2, T3>(T1 argument1, T2 argument2, T3 argument3) : EventArgs
    {
        public T1 Argument1 { get; } = argument1;
        public T2 Argument2 { get; } = argument2;
        public T3 Argument3 { get; } = argument3;
    }

    public static class BigEndian
    {
        public static long ToInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan(startIndex));

        public static byte[] GetBytes(long value)
        {
            byte[] buffer = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(buffer, value);
            return buffer;
        }
    }

    public readonly struct Ticks(long value)
    {
        public readonly long Value = value;

        public static implicit operator long(Ticks ticks) => ticks.Value;
        public static implicit operator Ticks(long value) => new(value);
        public static implicit operator DateTime(Ticks ticks) => new(ticks.Value);
        public static implicit operator Ticks(DateTime value) => new(value.Ticks);

        public static bool TryParse(string text, out Ticks ticks)
        {
            bool parsed = long.TryParse(text, out long value);
            ticks = value;
            return parsed;
        }
    }
}

namespace Gemstone.StringExtensions
{
    public static class StringExtensions
    {
        // Keys are case-insensitive and values trimmed; a value in braces may hold delimiters and nested braces.
        public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter = ';', char keyValueDelimiter = '=')
        {
            Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
            StringBuilder pair = new();
            int depth = 0;

            foreach (char c in (value ?? "") + parameterDelimiter)
            {
                if (c == parameterDelimiter && depth == 0)
                {
                    string text = pair.ToString();
                    int split = text.IndexOf(keyValueDelimiter);

                    if (split > 0)
                    {
                        string item = text[(split + 1)..].Trim();
                        pairs[text[..split].Trim()] = item.StartsWith('{') && item.EndsWith('}') ? item[1..^1] : item;
                    }

                    pair.Clear();
                    continue;
                }

                depth += c == '{' ? 1 : c == '}' ? -1 : 0;
                pair.Append(c);
            }

            return pairs;
        }

        public static string JoinKeyValuePairs(this IDictionary<string, string> pairs, char parameterDelimiter = ';', char keyValueDelimiter = '=') =>
            string.Join($"{parameterDelimiter} ", pairs.Select(pair =>
            {
                string value = pair.Value ?? "";
                return $"{pair.Key}{keyValueDelimiter}{(value.IndexOfAny([parameterDelimiter, keyValueDelimiter, '{', '}']) >= 0 ? $"{{{value}}}" : value)}";
            }));
    }
}

namespace Gemstone.Diagnostics
{
    /// <summary>
    /// Gemstone's MessageLevel has more members than these three, so the numeric values differ; the
    /// host and tests use only the names.
    /// </summary>
    public enum MessageLevel
    {
        Info,
        Warning,
        Error
    }
}

namespace Gemstone.Threading.SynchronizedOperations
{
    // Runs the action on a background thread, never two at once; a request made while it runs gives one more pass.
    public class LongSynchronizedOperation(Action action, Action<Exception> exceptionAction)
    {
        private int m_requests;

        public void RunAsync()
        {
            if (Interlocked.Increment(ref m_requests) == 1)
                new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            do
            {
                Interlocked.Exchange(ref m_requests, 1);

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    exceptionAction?.Invoke(ex);
                }
            }
            while (Interlocked.Decrement(ref m_requests) > 0);
        }
    }
}
