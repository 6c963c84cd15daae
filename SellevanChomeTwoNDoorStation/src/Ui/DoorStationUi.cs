using Sellevan.TwoNDoorStation.Engine;

namespace Sellevan.Chome.TwoNDoorStation.Ui
{
    /// <summary>
    /// Builds the driver's Crestron Home UI definition (the XML a Home app renders as its touchpanel
    /// page): a tile plus one page with status, switch buttons, input indicators and call control.
    ///
    /// Built at runtime rather than embedded, because the page carries a licence notice while the
    /// driver is not licensed.
    /// </summary>
    public static class DoorStationUi
    {
        public const string MainPageId = "MainPage";
        public const string TileIcon = "icKeypadRegular";

        // The page always offers four switches and four inputs; the input rows are shown or hidden
        // by their bound state.
        private const int SwitchCount = 4;
        private const int InputCount = 4;

        public static string Build(bool licensed)
        {
            var xml = new System.Text.StringBuilder();
            // Values are concatenated with no XML escaping. Every inserted value must stay free of
            // quotes, ampersands and angle brackets, or the definition will not parse.
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<uidefinition>");
            xml.AppendLine("  <version ver=\"1.0\" />");
            // The navigation target and the layout id below both come from MainPageId, so they
            // cannot drift apart.
            xml.AppendLine("  <tile icon=\"" + TileIcon + "\" status=\"{connectionStatus}\" showinhomepage=\"#true\" showinroompage=\"#true\" navigation=\"show:" + MainPageId + "\" />");
            xml.AppendLine("  <layouts>");
            xml.AppendLine("    <layout id=\"" + MainPageId + "\" title=\"2N Doorstation\" isdefaultlayout=\"#true\">");
            xml.AppendLine("      <controls>");
            xml.AppendLine("        <textdisplay id=\"statusText\" title=\"Status\" line1label=\"{connectionStatus}\" />");

            if (!licensed)
            {
                // Everything below stays on the page, but the page has to say that the driver is not licensed.
                xml.AppendLine("        <textdisplay id=\"licenceText\" title=\"Licence\" line1label=\"Driver not licensed. Enter a licence key in the driver configuration.\" />");
            }

            xml.AppendLine("        <subheader id=\"shSwitches\" label=\"Switches\" />");
            // Numbering starts at 1. Switch 2, for instance, sends the commands "S2Open" and
            // "S2Close", and the command handler must match that spelling exactly.
            for (int i = 1; i <= SwitchCount; i++)
            {
                xml.AppendLine("        <button id=\"s" + i + "open\" label=\"Switch " + i + " On\" action=\"command:S" + i + "Open\" />");
                xml.AppendLine("        <button id=\"s" + i + "close\" label=\"Switch " + i + " Off\" action=\"command:S" + i + "Close\" />");
            }

            xml.AppendLine("        <subheader id=\"shInputs\" label=\"Inputs\" />");
            for (int i = 1; i <= InputCount; i++)
            {
                // An input is either closed or open, so each state gets its own row, shown only while it applies.
                xml.AppendLine("        <textdisplay id=\"io" + i + "openText\" title=\"Input " + i + "\" line1label=\"Input " + i + " Open\" visible=\"{io" + i + "open}\" />");
                xml.AppendLine("        <textdisplay id=\"io" + i + "closedText\" title=\"Input " + i + "\" line1label=\"Input " + i + " Closed\" visible=\"{io" + i + "closed}\" />");
            }

            xml.AppendLine("        <subheader id=\"shCall\" label=\"Call Control\" />");
            // DIAL and HANGUP are the command names the driver's command handler must recognise.
            xml.AppendLine("        <button id=\"dial\" icon=\"icCallAnswer\" label=\"Call Panels\" action=\"command:DIAL\" />");
            xml.AppendLine("        <button id=\"hangup\" icon=\"icCallEnd\" label=\"End Call\" action=\"command:HANGUP\" />");

            xml.AppendLine("      </controls>");
            xml.AppendLine("    </layout>");
            xml.AppendLine("  </layouts>");
            xml.AppendLine("</uidefinition>");
            return xml.ToString();
        }
    }
}
