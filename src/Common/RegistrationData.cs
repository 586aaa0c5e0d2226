/*
 * Holds one broker registration as plain settable strings, each empty rather than null by default;
 * SettingsStorage saves it as JSON, and TestData builds a fresh local test registration on every
 * read.
 */
using System;

namespace CalvaBex.Common
{
    public class RegistrationData
    {
        public string EmailAddress { get; set; } = String.Empty;
        public string UserName { get; set; } = String.Empty;
        public string BrokerServer { get; set; } = String.Empty;
        public string Token { get; set; } = String.Empty;
        public string MachineID { get; set; } = String.Empty;

        /// <summary>
        /// The broker stand-in (stubs/Broker) as it starts without arguments.
        /// </summary>
        public static RegistrationData TestData
        {
            get { return new RegistrationData { BrokerServer = "ws://localhost:8765", UserName = "testuser", Token = "testtoken" }; }
        }
    }
}
