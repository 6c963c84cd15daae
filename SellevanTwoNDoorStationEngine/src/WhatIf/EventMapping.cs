namespace Sellevan.TwoNDoorStation.Engine.WhatIf
{
    /// <summary>A device condition, the Crestron event ID the driver raises for it, and whether it fires.</summary>
    public sealed class EventMapping
    {
        /// <summary>Creates a mapping.</summary>
        public EventMapping(string deviceEvent, string crestronEventId, bool fires)
        {
            // Nothing ties fires to a null ID here; only EventMap.Map guarantees Fires ==
            // (CrestronEventId != null).
            DeviceEvent = deviceEvent;
            CrestronEventId = crestronEventId;
            Fires = fires;
        }

        /// <summary>Human-readable description of the device condition.</summary>
        public string DeviceEvent { get; }

        /// <summary>The Crestron event ID, or null when none is raised.</summary>
        public string CrestronEventId { get; }

        /// <summary>True when the driver raises an event for the condition.</summary>
        public bool Fires { get; }
    }
}
