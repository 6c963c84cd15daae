namespace Sellevan.Chome.TwoNDoorStation.Licensing
{
    /// <summary>
    /// The driver's licence decision as seen by the CWS layer.
    ///   Licensed   - an affirmative decision was made and the licence holds.
    ///   Rejected   - an affirmative decision was made and the licence failed.
    ///   Unverified - no decision has been reached yet.
    /// </summary>
    public enum LicenceState
    {
        Licensed,
        Rejected,
        /// <summary>
        /// No decision yet. This counts as neither a pass nor a failure.
        /// </summary>
        Unverified
    }
}
