namespace Sellevan.TwoNDoorStation.Engine.WhatIf
{
    using System;

    /// <summary>
    /// Predicts what the shipped driver does for a given switch setup (the event name +
    /// command verb + whether the switch actuates).
    /// </summary>
    /// <remarks>
    /// Pure .NET Framework 4.7.2 / C# 7.3, no Crestron/NUnit references. The UI command is
    /// <c>S{n}Open</c>/<c>S{n}Close</c>, programming is <c>switch{n}On</c>/<c>switch{n}Off</c>, and the
    /// events are <c>switch{n}Activated</c>/<c>switch{n}Deactivated</c>.
    /// </remarks>
    public static class SwitchSimulator
    {
        /// <summary>Predicts the driver's behaviour for a switch configuration.</summary>
        public static SwitchPrediction Predict(SwitchConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));

            // Command and event names are built even for a disabled switch, so the prediction
            // always lists them for display.
            var n = cfg.Number;
            var uiOn = "S" + n + "Open";
            var uiOff = "S" + n + "Close";
            var progOn = "switch" + n + "On";
            var progOff = "switch" + n + "Off";
            var activated = "switch" + n + "Activated";
            var deactivated = "switch" + n + "Deactivated";

            string behaviour;
            // Only Enabled decides actuation; an enabled switch with Unknown mode still counts as
            // actuating.
            bool actuates = cfg.Enabled;

            if (!cfg.Enabled)
            {
                behaviour =
                    $"Switch {n} is disabled on the 2N, so triggering it does nothing until it is enabled under " +
                    "Hardware > Switches.";
            }
            else
                switch (cfg.Mode)
                {
                    // OnDurationSeconds is shown only for monostable; bistable and unknown ignore
                    // it, and zero or negative is printed as-is.
                    case SwitchMode.Monostable:
                        behaviour =
                            $"Momentary pulse: '{uiOn}' (or programming action '{progOn}') energises Switch {n} for " +
                            $"{cfg.OnDurationSeconds} s, then it releases automatically. '{activated}' fires on energise " +
                            $"and '{deactivated}' when it releases.";
                        break;

                    case SwitchMode.Bistable:
                        behaviour =
                            $"Latching: '{uiOn}' / '{progOn}' energises Switch {n} and it stays on until '{uiOff}' / " +
                            $"'{progOff}' releases it. '{activated}' and '{deactivated}' fire on each change.";
                        break;

                    // Covers Unknown and any undefined cast value, stating the commands without
                    // claiming pulse or latch behaviour.
                    default:
                        behaviour =
                            $"Switch {n} is enabled, but its mode could not be read from the 2N. '{uiOn}' / '{progOn}' " +
                            $"energises it and '{uiOff}' / '{progOff}' releases it.";
                        break;
                }

            return new SwitchPrediction(n, actuates, behaviour, uiOn, uiOff, progOn, progOff, activated, deactivated);
        }
    }
}
