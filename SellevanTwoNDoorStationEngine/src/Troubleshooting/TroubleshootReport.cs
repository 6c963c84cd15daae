namespace Sellevan.TwoNDoorStation.Engine.Troubleshooting
{
    using System.Collections.Generic;

    /// <summary>One named, ordered check and its outcome — rendered straight into the report.</summary>
    public sealed class CheckResult
    {
        /// <summary>The fields the applet and the copyable report both render from — one source, no drift between the two surfaces.</summary>
        public CheckResult(CheckId id, string name, CheckStatus status, string detail, string fix = null,
            IReadOnlyList<ServiceGrant> serviceMatrix = null, IReadOnlyList<SwitchSetupInfo> switches = null)
        {
            // Fix, serviceMatrix and switches default to null; only the services and switches
            // checks fill their lists.
            Id = id;
            Name = name;
            Status = status;
            Detail = detail;
            Fix = fix;
            ServiceMatrix = serviceMatrix;
            Switches = switches;
        }

        /// <summary>Which check this is — the catalogue order the UI maps to rows.</summary>
        public CheckId Id { get; }

        /// <summary>Human label, e.g. "Digital inputs".</summary>
        public string Name { get; }

        /// <summary>Pass / Warn / Fail / Skip.</summary>
        public CheckStatus Status { get; }

        /// <summary>One-line explanation of the outcome.</summary>
        public string Detail { get; }

        /// <summary>The specific, actionable remedy when not a pass (null on Pass).</summary>
        public string Fix { get; }

        /// <summary>The per-service grant matrix, when the check is the services one (drives the "enabled vs granted" rows).</summary>
        public IReadOnlyList<ServiceGrant> ServiceMatrix { get; }

        /// <summary>The configured switches, when the check is the switches one (drives "what the driver actually drives vs can't").</summary>
        public IReadOnlyList<SwitchSetupInfo> Switches { get; }
    }

    /// <summary>The evaluator's whole product: an ordered tick/cross report and the plain-text copy of it.</summary>
    public sealed class TroubleshootReport
    {
        /// <summary>The evaluator builds the checks in catalogue order and the text from them.</summary>
        public TroubleshootReport(IReadOnlyList<CheckResult> checks, int failureCount, string reportText)
        {
            // FailureCount is passed in, not counted from checks, so callers must keep the two
            // consistent; the evaluator counts Fail rows.
            Checks = checks;
            FailureCount = failureCount;
            ReportText = reportText;
        }

        /// <summary>Ordered checks in catalogue order — the UI renders these as ticks/crosses.</summary>
        public IReadOnlyList<CheckResult> Checks { get; }

        /// <summary>Plain-text report an operator can copy/paste into a support thread.</summary>
        public string ReportText { get; }
        /// <summary>How many checks ended in Fail.</summary>
        public int FailureCount { get; }

        /// <summary>True when no check failed (Warn/Skip don't fail the diagnosis outright).</summary>
        public bool AllClear => FailureCount == 0;
    }
}
