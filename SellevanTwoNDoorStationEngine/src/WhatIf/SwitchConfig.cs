namespace Sellevan.TwoNDoorStation.Engine.WhatIf
{
    /// <summary>A 2N switch setup to simulate.</summary>
    public sealed class SwitchConfig
    {
        /// <summary>Creates a switch setup.</summary>
        public SwitchConfig(int number, bool enabled, SwitchMode mode, int onDurationSeconds)
        {
            // The number is not range-checked; it flows straight into every command and event name
            // SwitchSimulator builds.
            Number = number;
            Enabled = enabled;
            Mode = mode;
            OnDurationSeconds = onDurationSeconds;
        }

        /// <summary>The switch number.</summary>
        public int Number { get; }

        /// <summary>Whether the switch is enabled on the 2N.</summary>
        public bool Enabled { get; }

        /// <summary>The switch mode.</summary>
        public SwitchMode Mode { get; }

        /// <summary>How long a monostable switch stays energised, in seconds.</summary>
        public int OnDurationSeconds { get; }

        /// <summary>Reads a mode as the 2N names it ("monostable" / "bistable"); anything else is Unknown.</summary>
        public static SwitchMode ParseMode(string mode)
        {
            // Null and empty both become Unknown rather than throwing, matching how any
            // unrecognised text is handled.
            if (string.IsNullOrEmpty(mode)) return SwitchMode.Unknown;

            // Trimmed and invariant-lowercased, so " Monostable " and "BISTABLE" parse;
            // culture-sensitive casing could break on some locales.
            switch (mode.Trim().ToLowerInvariant())
            {
                case "monostable": return SwitchMode.Monostable;
                case "bistable": return SwitchMode.Bistable;
                default: return SwitchMode.Unknown;
            }
        }
    }
}
