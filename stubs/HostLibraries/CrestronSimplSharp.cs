// Stand-in for the Crestron processor's runtime (Crestron.SimplSharp): only the members this driver
// calls. On a processor these come from the firmware; here they read the machine the code runs on.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class InitialParametersClass
    {
        public static string ControllerPromptName => Environment.MachineName;

        public static string FirmwareVersion => "stand-in " + Environment.Version;
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS,
        }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ElementAtOrDefault(adapter);
            var bytes = nic == null ? new byte[6] : nic.GetPhysicalAddress().GetAddressBytes();
            return string.Join(".", bytes.Select(b => b.ToString("x2")));
        }
    }
}
