namespace Sellevan.TwoNDoorStation.Engine.WhatIf
{
    /// <summary>
    /// The shipped driver's REAL event IDs. An event only drives processor logic if the
    /// processor has an event handler for its exact ID; this map names those IDs
    /// (switchNActivated/Deactivated, inputNClosed/Opened, output1/relay1 Activated/Deactivated,
    /// callButtonPressed, motionDetected, noiseDetected).
    /// </summary>
    /// <remarks>
    /// Pure .NET Framework 4.7.2 / C# 7.3, no Crestron/NUnit references. A result whose
    /// <see cref="EventMapping.Fires"/> is false means the driver raises no event for that condition.
    /// </remarks>
    public static class EventMap
    {
        /// <summary>
        /// The Crestron event ID the driver raises for the given event type and port/relay number, or
        /// <c>null</c> when the driver raises no event for that condition.
        /// </summary>
        public static string ToCrestronEvent(DeviceEventType type, int index)
        {
            // Switch and input IDs embed the index; output, relay and the single-source events
            // ignore it, so index 2 with OutputActivated still yields "output1Activated".
            switch (type)
            {
                // The index is concatenated unchecked: 0 or a negative number yields
                // "switch0Activated" or "switch-1Activated", not null.
                case DeviceEventType.SwitchActivated: return "switch" + index + "Activated";
                case DeviceEventType.SwitchDeactivated: return "switch" + index + "Deactivated";
                case DeviceEventType.InputClosed: return "input" + index + "Closed";
                case DeviceEventType.InputOpened: return "input" + index + "Opened";
                case DeviceEventType.OutputActivated: return "output1Activated";
                case DeviceEventType.OutputDeactivated: return "output1Deactivated";
                case DeviceEventType.RelayActivated: return "relay1Activated";
                case DeviceEventType.RelayDeactivated: return "relay1Deactivated";
                case DeviceEventType.CallButtonPressed: return "callButtonPressed";
                case DeviceEventType.MotionDetected: return "motionDetected";
                case DeviceEventType.NoiseDetected: return "noiseDetected";
                // Null here is the "no event" signal that Map turns into Fires = false; any new
                // enum member lands here until it gets its own case.
                default: return null;
            }
        }

        /// <summary>Human-readable description of a device condition, e.g. "Switch 1 activated".</summary>
        public static string Describe(DeviceEventType type, int index)
        {
            // Kept case-for-case in step with ToCrestronEvent so the description and the ID name
            // the same port.
            switch (type)
            {
                case DeviceEventType.SwitchActivated: return $"Switch {index} activated";
                case DeviceEventType.SwitchDeactivated: return $"Switch {index} deactivated";
                case DeviceEventType.InputClosed: return $"Input {index} closed";
                case DeviceEventType.InputOpened: return $"Input {index} opened";
                case DeviceEventType.OutputActivated: return "Output 1 activated";
                case DeviceEventType.OutputDeactivated: return "Output 1 deactivated";
                case DeviceEventType.RelayActivated: return "Relay 1 activated";
                case DeviceEventType.RelayDeactivated: return "Relay 1 deactivated";
                case DeviceEventType.CallButtonPressed: return "Call (quick-dial) button pressed";
                case DeviceEventType.MotionDetected: return "Motion detected";
                case DeviceEventType.NoiseDetected: return "Noise detected";
                // Falls back to the enum name rather than null, so a description always exists
                // even when no event fires.
                default: return type.ToString();
            }
        }

        /// <summary>Pairs a device event with the Crestron event ID and whether it actually fires.</summary>
        public static EventMapping Map(DeviceEventType type, int index)
        {
            // Fires is derived from the ID alone, so the two can never disagree.
            var id = ToCrestronEvent(type, index);
            return new EventMapping(Describe(type, index), id, fires: id != null);
        }
    }
}
