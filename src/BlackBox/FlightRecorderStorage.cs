using System;
using System.Text;

namespace ValheimAviation.BlackBox
{
    /// <summary>
    /// Buffers one flight's JSONL records and hands them to the sink in chunks on Flush. Ordinary
    /// records are held to the flight's byte budget (counted in UTF-8, as written); the first
    /// record that does not fit truncates the flight and stops it. Final records (the end record
    /// and the truncation marker) go in regardless of the budget. A sink failure latches: the
    /// flight stops and nothing more is written.
    /// </summary>
    internal sealed class FlightRecorderStorage
    {
        private readonly Action<string> _sink;
        private readonly long _maxBytes;
        private readonly StringBuilder _pending = new StringBuilder();
        private long _budgetedBytes;
        private bool _failed;

        /// <param name="sink">Appends a chunk of text to the flight's file.</param>
        /// <param name="maxBytes">The flight's budget for ordinary records.</param>
        public FlightRecorderStorage(Action<string> sink, long maxBytes)
        {
            _sink = sink;
            _maxBytes = maxBytes;
        }

        /// <summary>False once the sink has failed or the budget is spent.</summary>
        public bool IsActive { get { return !_failed && !IsTruncated; } }

        public bool IsTruncated { get; private set; }

        /// <summary>Ordinary records refused because the flight was stopped or out of budget.</summary>
        public int DroppedRecordCount { get; private set; }

        /// <summary>The sink's error message once it has failed, otherwise null.</summary>
        public string LastErrorMessage { get; private set; }

        public bool TryAppend(string line)
        {
            if (!IsActive)
            {
                DroppedRecordCount++;
                return false;
            }

            long bytes = LineBytes(line);
            if (_budgetedBytes + bytes > _maxBytes)
            {
                IsTruncated = true;
                DroppedRecordCount++;
                return false;
            }

            _budgetedBytes += bytes;
            _pending.Append(line).Append('\n');
            return true;
        }

        /// <summary>Buffers a closing record outside the budget; refused only after a sink failure.</summary>
        public bool TryAppendFinal(string line)
        {
            if (_failed)
            {
                return false;
            }

            _pending.Append(line).Append('\n');
            return true;
        }

        /// <summary>Hands everything buffered to the sink. A throwing sink latches the failure.</summary>
        public void Flush()
        {
            if (_failed || _pending.Length == 0)
            {
                return;
            }

            string chunk = _pending.ToString();
            _pending.Clear();
            try
            {
                _sink(chunk);
            }
            catch (Exception e)
            {
                _failed = true;
                LastErrorMessage = e.Message;
            }
        }

        private static long LineBytes(string line)
        {
            return Encoding.UTF8.GetByteCount(line ?? string.Empty) + 1L;
        }
    }
}
