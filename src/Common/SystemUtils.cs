using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

namespace CalvaBex.Common
{
    public static class SystemUtils
    {
        public static string GetOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// True as soon as a network is up; each failed try waits timeoutMs before the next.
        /// </summary>
        public static bool GetNetConnectionStatus(int tries, int timeoutMs)
        {
            for (int i = 0; i < tries; i++)
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                    return true;
                Thread.Sleep(timeoutMs);
            }
            return false;
        }

        public static string GetViewerLoginMachineID()
        {
            return "PV_" + GetMacAddress();
        }

        /// <summary>
        /// The address of the first working adapter that is not the loopback, or empty.
        /// </summary>
        public static string GetMacAddress()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                string address = nic.GetPhysicalAddress().ToString();
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback && address.Length > 0)
                    return address;
            }
            return String.Empty;
        }
    }

    public static class ApplicationUtils
    {
        public static string GetProductVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        }
    }
}
