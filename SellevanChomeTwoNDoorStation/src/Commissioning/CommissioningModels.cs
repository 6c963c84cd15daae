using System.Collections.Generic;
using Newtonsoft.Json;

namespace Sellevan.Chome.TwoNDoorStation.Commissioning
{
    /// <summary>
    /// The driver's live state as the commissioning page sees it.
    /// </summary>
    public sealed class CommissioningStatus
    {
        public bool Connected { get; set; }
        public string DeviceAddress { get; set; }

        /// <summary>What the device reports about itself. Null until it does.</summary>
        public string DeviceDescription { get; set; }

        public bool Licensed { get; set; }

        /// <summary>
        /// Every switch the driver tracks, with its state. <see cref="Output1Active"/> is kept
        /// alongside for switch 1.
        /// </summary>
        public List<SwitchState> Switches { get; set; }

        public List<InputState> Inputs { get; set; }
        public bool? Output1Active { get; set; }
        public bool? Relay1Active { get; set; }
        public bool CallActive { get; set; }

        public string LastEvent { get; set; }
        public string LastEventTime { get; set; }
    }

    public sealed class SwitchState
    {
        public int Number { get; set; }

        /// <summary>
        /// Whether the switch is active. <c>null</c> while it is not known.
        /// </summary>
        public bool? Active { get; set; }
    }

    public sealed class InputState
    {
        public int Number { get; set; }
        public bool Closed { get; set; }
    }

    /// <summary>One line of the door station's event log.</summary>
    public sealed class EventLogEntry
    {
        public string Time { get; set; }
        public string Event { get; set; }
        public string CrestronEvent { get; set; }
    }

    /// <summary>What the commissioning UI posts to the driver to ask whether a switch is really on.</summary>
    public sealed class PredictSwitchRequest
    {
        /// <summary>
        /// A missing number deserializes to 0, which the API rejects as below 1.
        /// </summary>
        public int SwitchNumber { get; set; }
    }

    /// <summary>What the commissioning UI posts to the driver to switch a switch on or off.</summary>
    public sealed class TestSwitchRequest
    {
        public int SwitchNumber { get; set; }
        public bool Open { get; set; }
    }

    /// <summary>Outcome of an action started from the commissioning UI.</summary>
    public sealed class CommissioningActionResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Thread-safe ring buffer of the newest event-log lines, newest first.
    /// </summary>
    public sealed class EventLogBuffer
    {
        public const int Capacity = 50;

        readonly object _lock = new object();
        readonly LinkedList<EventLogEntry> _entries = new LinkedList<EventLogEntry>();

        public void Add(EventLogEntry entry)
        {
            // A null entry is dropped, so the buffer never holds null and Newest returns null only
            // while the buffer is empty.
            if (entry == null) return;

            lock (_lock)
            {
                // Adding at the head and trimming at the tail keeps the list newest first. The
                // 51st entry pushes out the oldest one, so the count never exceeds Capacity.
                _entries.AddFirst(entry);
                while (_entries.Count > Capacity) _entries.RemoveLast();
            }
        }

        public IReadOnlyList<EventLogEntry> Snapshot()
        {
            // The copy is taken under the lock, so callers can enumerate it while Add runs on
            // another thread.
            lock (_lock) return new List<EventLogEntry>(_entries);
        }

        public EventLogEntry Newest()
        {
            // Null until the first entry is added.
            lock (_lock) return _entries.First == null ? null : _entries.First.Value;
        }
    }
}
