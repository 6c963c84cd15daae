using System.Collections.Generic;
using Sellevan.Chome.TwoNDoorStation.Commissioning;
using Sellevan.TwoNDoorStation.Engine.Troubleshooting;
using Sellevan.TwoNDoorStation.Engine.WhatIf;

namespace Sellevan.Chome.TwoNDoorStation.Cws
{
    /// <summary>
    /// What the CWS service needs from its driver instance.
    /// </summary>
    public interface ICommissioningHost
    {
        /// <summary>
        /// Read by the CWS layer for display alongside status.
        /// </summary>
        string DriverVersion { get; }

        CommissioningStatus GetStatus();

        IReadOnlyList<EventLogEntry> GetEventLog();

        /// <summary>Go-live check over the live configuration.</summary>
        TroubleshootReport RunTroubleshooter();

        /// <summary>Chain prediction for a switch under the live configuration.</summary>
        SwitchPrediction PredictSwitch(int switchNumber);

        /// <summary>The event catalogue, for the what-if event selector.</summary>
        IReadOnlyList<EventMapping> GetEventMap();

        /// <summary>
        /// Test actions report their outcome through the returned result. For TestSwitch, open
        /// selects the direction to drive the switch.
        /// </summary>
        CommissioningActionResult TestSwitch(int switchNumber, bool open);

        CommissioningActionResult TestDial();

        CommissioningActionResult TestHangup();
    }
}
