namespace Sellevan.TwoNDoorStation.Engine.WhatIf
{
    /// <summary>What the driver does for one switch setup: commands, events and behaviour.</summary>
    public sealed class SwitchPrediction
    {
        /// <summary>Creates a prediction.</summary>
        public SwitchPrediction(int number, bool willActuate, string behaviour, string onCommandUi, string offCommandUi,
            string onCommandProgramming, string offCommandProgramming, string activatedEvent, string deactivatedEvent)
        {
            // A plain carrier: every string is built by SwitchSimulator.Predict, so names follow
            // its patterns, e.g. number 2 gives "S2Open", "switch2On", "switch2Activated".
            Number = number;
            WillActuate = willActuate;
            Behaviour = behaviour;
            OnCommandUi = onCommandUi;
            OffCommandUi = offCommandUi;
            OnCommandProgramming = onCommandProgramming;
            OffCommandProgramming = offCommandProgramming;
            ActivatedEvent = activatedEvent;
            DeactivatedEvent = deactivatedEvent;
        }

        /// <summary>The switch number.</summary>
        public int Number { get; }

        /// <summary>True when triggering the switch actually actuates it.</summary>
        public bool WillActuate { get; }

        /// <summary>Plain-language description of what happens.</summary>
        public string Behaviour { get; }

        /// <summary>The UI command that energises the switch.</summary>
        public string OnCommandUi { get; }

        /// <summary>The UI command that releases the switch.</summary>
        public string OffCommandUi { get; }

        /// <summary>The programming action that energises the switch.</summary>
        public string OnCommandProgramming { get; }

        /// <summary>The programming action that releases the switch.</summary>
        public string OffCommandProgramming { get; }

        /// <summary>The event raised when the switch energises.</summary>
        public string ActivatedEvent { get; }

        /// <summary>The event raised when the switch releases.</summary>
        public string DeactivatedEvent { get; }
    }
}
