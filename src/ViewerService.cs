/*
 * Keeps a viewer's single WebSocket session with a broker. Connect or ConnectOnly closes any
 * earlier session, builds the query URL from ConnectionData and opens the socket through the
 * shared WebSocketManager. ReceiveOnce reads incoming text, and ParseMessage tries it against
 * error, host-model and command shapes in turn, raising events for subscribers. Listen repeats
 * ReceiveOnce while isConnected stays set. Launch sends a startHost request to a host machine,
 * while QuitConnection and RestartService manage the cancellation source shared with the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalvaBex.Common;
using Newtonsoft.Json;
using System.Threading;
using System.Net.WebSockets;
using CalvaBex.WebSockets;
using System.Net.NetworkInformation;
using System.Web;

namespace CalvaBex.Viewer
{
    public class ViewerService
    {
        /// <summary>
        /// Placeholders in order: broker, user, machine id, token, product version, OS version.
        /// The user name, token and OS version are URL-encoded; the other values go into the query
        /// as they are.
        /// </summary>
        static string connectUrl = "{0}/proxy/remotehosts?username={1}&action=connect&conn_type=PV&machine_id={2}&token={3}&p_version={4}&p_os_version={5}";
        /// <summary>
        /// Connect, ConnectOnly, Launch and GetMachineId read this without a null check, so it must
        /// be set before any of them is called.
        /// </summary>
        public RegistrationData ConnectionData { get; set; }

        WebSocketManager commManager = new WebSocketManager();
        /// <summary>
        /// Cleared by Close, by the manager's close callbacks and by a 406 error reply; Listen and
        /// Launch both check it before acting.
        /// </summary>
        bool isConnected = false;
        public bool Connected { get { return isConnected; } }
        /// <summary>
        /// Shared with commManager: QuitConnection cancels it, and RestartService replaces it with
        /// a fresh source that is handed to the manager.
        /// </summary>
        CancellationTokenSource cancelSource;

        public event Action<ReceiveMessageModel> OnHostStarted;
        public event Action<string> OnHostNotReady;
        public event Action<HostMachineModel> OnHostModelChanged;
        public event Action OnWebSocketClosed;

        /// <summary>
        /// Static, so every instance shares the prefix; with the default, MachineID "42" yields
        /// "PV_42".
        /// </summary>
        public static String ViewerMachineIdPrefix { get; set; } = "PV_";

        /// <summary>
        /// Subscribes to both of the manager's close events and gives it the same cancellation
        /// source this class later cancels or replaces.
        /// </summary>
        public ViewerService()
        {
            cancelSource = new CancellationTokenSource();
            commManager.OnClosed += CommManager_OnClosed;
            commManager.OnWebSocketClosed += CommManager_OnWebSocketClosed;
            commManager.SetCancelSource(cancelSource);
        }

        private void CommManager_OnClosed()
        {
            LogWriter.Debug("CommManager_OnClosed");
            isConnected = false;
        }

        /// <summary>
        /// Clears isConnected and forwards the event only when OnWebSocketClosed has a subscriber.
        /// </summary>
        private void CommManager_OnWebSocketClosed()
        {
            LogWriter.Debug("CommManager_OnWebSocketClosed");
            if (OnWebSocketClosed != null)
            {
                isConnected = false;
                OnWebSocketClosed();
            }
        }

        /// <summary>
        /// Unlike Connect, this reads no first message, and any exception from closing, formatting
        /// or connecting becomes a false result.
        /// </summary>
        public async Task<Boolean> ConnectOnly()
        {
            try
            {
                await Close();
                var connectUrlFormatted = String.Format(
                        connectUrl,
                        ConnectionData.BrokerServer,
                        HttpUtility.UrlEncode(ConnectionData.UserName),
                        GetMachineId(),
                        HttpUtility.UrlEncode(ConnectionData.Token),
                        ApplicationUtils.GetProductVersion(),
                        HttpUtility.UrlEncode(SystemUtils.GetOSVersion())
                    );
                isConnected = await commManager.ConnectAsync(connectUrlFormatted);
            }
            catch
            {
                isConnected = false;
            }
            return isConnected;
        }

        /// <summary>
        /// Opens the socket and then reads exactly one message. The return value reflects only the
        /// socket: the parse status of that first message is discarded. Exceptions from Close,
        /// formatting or connecting reach the caller.
        /// </summary>
        public async Task<Boolean> Connect()
        {
            await Close();
            var connectUrlFormatted = String.Format(
                    connectUrl,
                    ConnectionData.BrokerServer,
                    HttpUtility.UrlEncode(ConnectionData.UserName),
                    GetMachineId(),
                    HttpUtility.UrlEncode(ConnectionData.Token),
                    ApplicationUtils.GetProductVersion(),
                    HttpUtility.UrlEncode(SystemUtils.GetOSVersion())
                );
            isConnected = await commManager.ConnectAsync(connectUrlFormatted);
            if (isConnected)
            {
                await ReceiveOnce();
            }
            return isConnected;
        }

        /// <summary>
        /// Returns true once the manager's close completes; an exception from CloseAsync reaches
        /// the caller.
        /// </summary>
        public async Task<Boolean> Close()
        {
            await commManager.CloseAsync();
            isConnected = false;
            return true;
        }

        /// <summary>
        /// Does nothing while not connected; the message is addressed to the host machine under the
        /// viewer's own user name.
        /// </summary>
        public async Task Launch(String hostMachineID, Boolean enableUDP, int udpSwitchingDelay, bool enableRemoveWallpaper)
        {
            if (isConnected)
            {
                var cmdData = new SendMessageModel();
                cmdData.message_type = "MESSAGE_TO";
                cmdData.message_details = new MessageDetails();
                cmdData.to_machine_id = hostMachineID;
                cmdData.to_username = ConnectionData.UserName;

                // The machineId pairs host and viewer ids, so host "H1" and viewer "PV_42" give
                // "H1_PV_42". The booleans become "true" or "false", and the delay a decimal
                // string such as "500".
                cmdData.message_details.Set("startHost", new Dictionary<String, String>(){
                    { "machineId", (hostMachineID+"_"+GetMachineId()) },
                    { "enableUDP", enableUDP.ToString().ToLower() },
                    { "udpSwitchingDelay", udpSwitchingDelay.ToString().ToLower() },
                    { "enableRemoveWallpaper", enableRemoveWallpaper.ToString().ToLower() }
                });

                string launchCommand = JsonConvert.SerializeObject(cmdData);
                LogWriter.Debug("Sending launch command : " + launchCommand);

                await commManager.Send(launchCommand);
            }
        }

        /// <summary>
        /// Returns false only for a null response or a 406 error, which also clears isConnected.
        /// Any other valid error, a host model, a command message or unrecognised JSON returns
        /// true, which keeps Listen running.
        /// </summary>
        private bool ParseMessage(String response)
        {
            if (response == null)
            {
                return false;
            }
            // Text that is not valid JSON makes this call throw; ReceiveOnce catches the exception
            // and reports false.
            var errMessage = JsonConvert.DeserializeObject<ErrorMessageModel>(response);
            if (errMessage != null && errMessage.isValid())
            {
                if (errMessage.isError() && errMessage.error_code == "406")
                {
                    isConnected = false;
                    return false;
                }
                else
                    return true;
            }

            HostMachineModel hostMachineModel = JsonConvert.DeserializeObject<HostMachineModel>(response);
            if (hostMachineModel != null && hostMachineModel.isValid())
            {
                if (OnHostModelChanged != null)
                {
                    OnHostModelChanged(hostMachineModel);
                }
                return true;
            }

            ReceiveMessageModel msg = JsonConvert.DeserializeObject<ReceiveMessageModel>(response);
            if (msg != null && msg.isValid())
            {
                var cmdName = msg.getCommand();
                if (!string.IsNullOrEmpty(cmdName))
                {
                    LogWriter.Debug(cmdName + " command received from machine id: " + msg.from_machine_id);

                    // Only startViewer and hostNotReady raise events; other command names are
                    // logged and otherwise ignored.
                    switch (cmdName)
                    {
                        case "startViewer":
                            OnHostStarted(msg);
                            break;
                        case "hostNotReady":
                            OnHostNotReady(msg.from_machine_id);
                            break;
                    }
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// A receive or parse exception is logged and counted as false. When the result is false
        /// and the manager reports the socket Closed, Close also runs and clears isConnected.
        /// </summary>
        public async Task<Boolean> ReceiveOnce()
        {
            Boolean bStatus = false;
            try
            {
                string response = await commManager.Receive();
                LogWriter.Debug("Viewer received a message: " + response);
                bStatus = ParseMessage(response);
            }
            catch(Exception ex)
            {
                LogWriter.Error("Error on ReceiveOnce: " + ex.Message);
                bStatus = false;
            }

            if (!bStatus && commManager.GetCurrentState() == WebSocketState.Closed)
            {
                await Close();
            }
            return bStatus;
        }

        /// <summary>
        /// Listening ends on a false result or once isConnected is cleared.
        /// </summary>
        public async Task Listen()
        {
            // Rechecking isConnected on each pass lets Close, a 406 reply or a close callback stop
            // the loop once the pending receive returns.
            while (isConnected)
            {
                LogWriter.Debug("Websocket listening from viewer....");
                var status = await ReceiveOnce();
                if(status == false)
                {
                    return;
                }
            }
        }

        public void QuitConnection()
        {
            // The shared source stays cancelled until RestartService installs a new one.
            cancelSource.Cancel();
        }

        public void RestartService()
        {
            LogWriter.Debug("RestartService");
            cancelSource = new CancellationTokenSource();
            commManager.SetCancelSource(cancelSource);
        }

        public void NetworkAvailabilityChanged()
        {
           
        }

        public string GetMachineId()
        {
            // The broker URL and the Launch message both use this prefixed id, so they always
            // agree.
            return ViewerMachineIdPrefix + ConnectionData.MachineID;
        }
    }
}
