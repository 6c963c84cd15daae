namespace Sellevan.TwoNDoorStation.Engine.WhatIf
{
    /// <summary>The device conditions the driver can report.</summary>
    public enum DeviceEventType
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps any stored or serialised numbers
        /// stable.
        /// </summary>
        SwitchActivated = 0,
        SwitchDeactivated = 1,
        InputClosed = 2,
        InputOpened = 3,
        OutputActivated = 4,
        OutputDeactivated = 5,
        RelayActivated = 6,
        RelayDeactivated = 7,
        CallButtonPressed = 8,
        MotionDetected = 9,
        NoiseDetected = 10,
    }

    /// <summary>How a 2N switch behaves when triggered.</summary>
    public enum SwitchMode
    {
        /// <summary>The mode could not be read.</summary>
        Unknown = 0,
        /// <summary>Timed pulse that releases automatically.</summary>
        Monostable = 1,
        /// <summary>Latching: stays on until switched off.</summary>
        Bistable = 2,
    }
}
