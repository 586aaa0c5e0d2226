using CalvaBex.Common;

namespace CalvaBex.Viewer
{
    /// <summary>
    /// What a login window hands to MainWindow to try; MainWindow sets Connected.
    /// </summary>
    public class ConnectionSettings
    {
        public RegistrationData Data { get; set; }
        public bool Connected { get; set; }
    }

    /// <summary>
    /// Values of ConnectionItemModel.ConnectionStatus; the Connect button is enabled at 0.
    /// </summary>
    public static class ViewerConnectionStatus
    {
        public const int NotConnected = 0;
        public const int Connecting = 1;
    }
}
