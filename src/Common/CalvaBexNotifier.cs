using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalvaBex.Common
{
    /// <summary>
    /// Tells the CalvaBex host program on this machine, by a datagram on loopback, that the stored
    /// registration changed.
    /// </summary>
    public class CalvaBexNotifier
    {
        public static CalvaBexNotifier Instance { get; } = new CalvaBexNotifier();

        /// <summary>
        /// The loopback port the host program listens on.
        /// </summary>
        public static int HostPort { get; set; } = 47810;

        UdpClient client;

        public void Start()
        {
            lock (this)
            {
                if (client == null)
                    client = new UdpClient();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                client?.Close();
                client = null;
            }
        }

        public void NotifyRegistrationStatusUpdate()
        {
            lock (this)
            {
                if (client == null)
                {
                    LogWriter.Debug("Notifier not started; registration update not sent");
                    return;
                }
                byte[] message = Encoding.UTF8.GetBytes("RegistrationStatusUpdate");
                client.Send(message, message.Length, new IPEndPoint(IPAddress.Loopback, HostPort));
            }
        }
    }
}
