/*
 * Main viewer window that keeps a live list of remote host machines from a proxy connection and
 * launches a separate viewer process for the host the user picks. A background loop thread
 * connects through the viewer service and reads one message per pass; the service's events rebuild
 * the connections list, which is then bound to the list view on the UI thread. Clicking a row's
 * button marks it Connecting and asks the service to launch the host. A start reply spawns the
 * viewer app, a not-ready reply resets the row, and a 3-second timer clears rows that have had no
 * reply for 10 seconds. The quit flags, the connections list and the service are shared by the UI
 * thread, the loop threads and the event callbacks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalvaBex.Common;
using CalvaBex.Viewer.ViewModels;

namespace CalvaBex.Viewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Owns the proxy connection. Its events drive host-list refreshes, launch replies and
        /// reconnects back into this window.
        /// </summary>
        ViewerService viewerService = new ViewerService();
        /// <summary>
        /// Starts and tracks the external viewer processes and reports when one exits, so its row
        /// can be reset.
        /// </summary>
        RpcAppConnect rpcAppConnector = new RpcAppConnect();

        /// <summary>
        /// Non-null only while the matching dialog is open. UpdateHostList checks both fields and
        /// skips rebinding while either dialog is showing.
        /// </summary>
        Settings settings;
        EmailSettings emailSettings;
        private string registerHostStatusText;
        private string registerHostStatusTooltipText;
        private bool isRegistrationValid;
        private bool isUDPEnabled = true;
        /// <summary>
        /// Seconds value read from storage or the app-settings dialog and passed to each launch
        /// request.
        /// </summary>
        private int UdpSwitchingDelay;
        private bool isRemoveWallpaperEnabled;
        private string emailAddress;
        AppSettings appSettings;

        /// <summary>
        /// Replaced by a new list on every clear or refresh rather than changed in place. Row
        /// buttons index into it by ItemIndex, so the list and the bound view must come from the
        /// same rebuild.
        /// </summary>
        List<ConnectionItemModel> connections = new List<ConnectionItemModel>();
        /// <summary>
        /// Starts true, so no loop runs until ConnectToProxyServer or a successful reconnect sets
        /// it to false. Setting it to true ends ConnectToProxyServerThread at its next check.
        /// </summary>
        private bool bQuitConnection = true;
        /// <summary>
        /// Stop flag for ReConnectToProxyServerThread. OnWebSocketClosed clears it and
        /// QuitConnection sets it.
        /// </summary>
        private bool bQuitReConnection = false;
        /// <summary>
        /// The thread currently running ConnectToProxyServerThread, recorded by that thread itself,
        /// so a reconnect can join it.
        /// </summary>
        private Thread connectionLoop;

        /// <summary>
        /// Ticks on the UI thread. It is enabled only while some row is waiting for a launch reply.
        /// </summary>
        private DispatcherTimer connectionTimer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bound from XAML through DataContext = this. Every setter raises PropertyChanged with the
        /// property's own name so the bindings refresh.
        /// </summary>
        public string RegisterHostStatusText
        {
            get
            {
                return this.registerHostStatusText;
            }
            set
            {
                this.registerHostStatusText = value;
                this.OnPropertyChanged("RegisterHostStatusText");
            }
        }

        public string RegisterHostStatusTooltipText
        {
            get
            {
                return this.registerHostStatusTooltipText;
            }
            set
            {
                this.registerHostStatusTooltipText = value;
                this.OnPropertyChanged("RegisterHostStatusTooltipText");
            }
        }

        public string EmailAddress
        {
            get
            {
                return this.emailAddress;
            }
            set
            {
                this.emailAddress = value;
                this.OnPropertyChanged("EmailAddress");
            }
        }

        public bool IsRegistrationValid
        {
            get
            {
                return this.isRegistrationValid;
            }
            set
            {
                this.isRegistrationValid = value;
                this.OnPropertyChanged("IsRegistrationValid");
            }
        }

        delegate void UpdateListViewDelegate(ListViewItem item);

        /// <summary>
        /// Hooks the service and process events first, so no callback is missed. It then loads the
        /// feature settings and registration text before setting the binding source. Connecting is
        /// left to Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            viewerService.OnHostStarted += ViewerService_OnHostStarted;
            viewerService.OnHostNotReady += ViewerService_OnHostNotReady;
            rpcAppConnector.OnProcessExit += RpcAppConnector_OnViewerExit;
            viewerService.OnHostModelChanged += ViewerService_OnHostRefreshed;
            viewerService.OnWebSocketClosed += OnWebSocketClosed;
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            // Runs before DataContext is set; the values land in plain fields, not bound
            // properties.
            UpdateAppSettings();
            UpdateHostRegistrationStatus();
            this.DataContext = this; // Set the binding source
            CalvaBexNotifier.Instance.Start();
            this.Title = this.Title + " - " + Environment.MachineName;
            // Creates the reply-timeout timer in a stopped state. Button_Click_Launch turns it on
            // later.
            initializeConnectionTimer();
        }

        /// <summary>
        /// Copies the stored UDP, switching-delay and hide-wallpaper options into fields. Any
        /// exception is swallowed, so the fields keep their defaults, for example UDP stays true.
        /// </summary>
        void UpdateAppSettings()
        {
            try
            {
                LogWriter.Debug("MainWin UpdateAppSettings start");
                isUDPEnabled = StorageFactory.DefaultStorage.GetFeatures().EnableUDP;
                LogWriter.Debug("MainWin UpdateAppSettings, udp:" + isUDPEnabled);
                UdpSwitchingDelay = StorageFactory.DefaultStorage.GetUDPSwitchingDelay();
                LogWriter.Debug("MainWin UpdateAppSettings, UdpSwitchingDelay:" + UdpSwitchingDelay);
                isRemoveWallpaperEnabled = StorageFactory.DefaultStorage.GetFeatures().EnableHideWallpaper;
                LogWriter.Debug("MainWin UpdateAppSettings, Remove Wallpaper:" + isRemoveWallpaperEnabled);
                LogWriter.Debug("MainWin UpdateAppSettings end");

            }
            catch { }
        }

        /// <summary>
        /// Runs the check and the reset on the UI thread because it touches the connections list
        /// and the list view.
        /// </summary>
        private void ViewerService_OnHostNotReady(string hostMachineId)
        {
            this.Dispatcher.Invoke(() =>
            {
                ConnectionItemModel item = this.connections.Find(x => x.HostDetail.machine_id == hostMachineId);
                // Only a row still in Connecting is reset. A row that the timer has already
                // cleared, or that is no longer in the list, is left alone and no message box is
                // shown.
                if (item != null && item.ConnectionStatus == ViewerConnectionStatus.Connecting)
                {
                    item.ConnectionStatus = ViewerConnectionStatus.NotConnected;
                    item.IsResponseAwaiting = false;
                    // The list instance is unchanged and a List raises no change events, so
                    // clearing and resetting ItemsSource forces the view to redraw the new status.
                    lvComputers.ItemsSource = null;
                    lvComputers.ItemsSource = this.connections;
                    MessageBox.Show("Remote machine is not yet ready. Please try later!", "CalvaBex Performance", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        }

        /// <summary>
        /// When the network drops, the host list is emptied and the loops are stopped. When it
        /// returns, the service is told first and then the whole connection is restarted.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                LogWriter.Debug("NetworkChange_NetworkAvailabilityChanged - False");
                ClearHostList();
                QuitConnection();
            }
            else
            {
                LogWriter.Debug("NetworkChange_NetworkAvailabilityChanged - True");
                viewerService.NetworkAvailabilityChanged();
                RestartConnection();
            }
        }


        /// <summary>
        /// Copies the handler to a local before the null check, so a handler removed between the
        /// check and the call cannot cause a null dereference.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler propertyChangedEventHandler = this.PropertyChanged;
            if (propertyChangedEventHandler != null)
                propertyChangedEventHandler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Reacts only when registration is valid. It stops the dead loop, resets the service, and
        /// hands off to a reconnect thread that keeps retrying until connected or quit.
        /// </summary>
        private void OnWebSocketClosed()
        {
            LogWriter.Debug("OnWebSocketClosed");

            if (IsRegistrationValid)
            {
                QuitConnection();
                // QuitConnection cancelled the service's token, which a new connect would use.
                viewerService.RestartService();
                // Clears the list after QuitConnection; that call has just set bQuitReConnection
                // to true.
                ClearHostList();
                // Reset to false after QuitConnection so the new reconnect thread's loop can run.
                bQuitReConnection = false;
                Thread connectionThread = new Thread(ReConnectToProxyServerThread);
                connectionThread.Start();
            }
        }

        /// <summary>
        /// A null model is ignored. Otherwise the rows are rebuilt first and then bound.
        /// </summary>
        private void ViewerService_OnHostRefreshed(HostMachineModel obj)
        {
            if (obj != null)
            {
                SetHostList(obj);
                UpdateHostList();
            }
        }

        /// <summary>
        /// Stops nothing itself. Callers that need the old loop gone run QuitConnection before
        /// this, as RestartConnection does.
        /// </summary>
        private void ConnectToProxyServer()
        {
            LogWriter.Debug("ConnectToProxyServer");

            // Cleared before the thread starts so the new loop's first check passes.
            bQuitConnection = false;
            ClearHostList();
            
            RegistrationData registerData;
            // The registration read from storage supplies both the shown email and the service's
            // connection data used by ConnectOnly.
            StorageFactory.DefaultStorage.GetRegistrationDataHost(out registerData);
            EmailAddress = registerData.EmailAddress;

            viewerService.ConnectionData = registerData;
            Thread connectionThread = new Thread(ConnectToProxyServerThread);
            connectionThread.Start();
        }

        private void ListenToProxyServer()
        {
            Task.Run(viewerService.Listen);
        }


        /// <summary>
        /// Connects once and starts the loop thread only when that attempt succeeded. Otherwise
        /// bQuitConnection stays as it was and no loop runs.
        /// </summary>
        private async Task ConnectToProxyAsync()
        {
            RegistrationData registerData;
            StorageFactory.DefaultStorage.GetRegistrationDataHost(out registerData);
            EmailAddress = registerData.EmailAddress;

            viewerService.ConnectionData = registerData;
            await viewerService.ConnectOnly();
            if (viewerService.Connected)
            {
                bQuitConnection = false;
                Thread viewerConnectionThread = new Thread(ConnectToProxyServerThread);
                viewerConnectionThread.Start();
            }
            
        }


        /// <summary>
        /// Assigns a fresh list instead of clearing the old one, so any earlier reference still
        /// holds the old rows.
        /// </summary>
        private void ClearHostList()
        {
            this.connections = new List<ConnectionItemModel>();
            UpdateHostList();
        }

        /// <summary>
        /// Can be called from worker threads, such as the loop thread when it is not connected, so
        /// the binding is marshalled to the UI thread.
        /// </summary>
        private void UpdateHostList()
        {
            // While a registration dialog is open the rebind is skipped. ShowRegistration and
            // ShowEmailRegistration call this again once their dialog closes.
            if (settings != null || emailSettings != null)
            {
                return;
            }

            this.Dispatcher.Invoke(() =>
            {
                lvComputers.ItemsSource = this.connections;
            });
            
        }

        /// <summary>
        /// Builds the rows into a new list and does not bind them; UpdateHostList does that.
        /// ItemIndex counts only the rows kept, so after skipping this PC the indexes still run 0,
        /// 1, 2 with no gap.
        /// </summary>
        private void SetHostList(HostMachineModel hostList)
        {
            // Sorts in place, using HostDetail's own ordering, before indexes are assigned.
            hostList.host_details.Sort();
            int itemIndex = 0;

            this.connections = new List<ConnectionItemModel>();
            foreach (var hostItem in hostList.host_details)
            {
                // Host IDs carry an H_ prefix and this viewer's ID a V_ prefix. For example H_abc
                // becomes V_abc and is skipped when it equals this machine's ID.
                if (hostItem.machine_id.Replace("H_", "V_") == viewerService.GetMachineId())   // Hide the current PC 
                    continue;

                int iOsType = Convert.ToInt32(hostItem.host_os);
                int iStatus = Convert.ToInt32(hostItem.host_status); // 0 - offline, 1 - online, 2 - deleted

                ConnectionItemModel connectionInfo = new ConnectionItemModel();
                connectionInfo.ComputerName = hostItem.host_name;

                // Get the icon based on the remote machine's OS type and status.
                string iconName = GetIconFromOSType(hostItem);
                if (iconName.Length == 0)
                    iconName = "pack://application:,,,/Resources/windows_icon1.png";

                // Offline hosts get no connect button, so they cannot be launched from the list.
                if (hostItem.host_status == "0")
                {
                    connectionInfo.ConnectionButtonVisibility = Visibility.Collapsed;
                }

                connectionInfo.Icon = iconName;
                connectionInfo.HostDetail = hostItem;
                // Used as the button Tag. Button_Click_Launch reads it back as an index into
                // connections.
                connectionInfo.ItemIndex = itemIndex;
                // A viewer process already running for this host survives a refresh and is shown
                // as Connecting.
                connectionInfo.ConnectionStatus = rpcAppConnector.IsAppRunning(hostItem.machine_id) ? ViewerConnectionStatus.Connecting : ViewerConnectionStatus.NotConnected;

                connections.Add(connectionInfo);

                itemIndex += 1;
            }
        }

        /// <summary>
        /// Acts only on a NotConnected row, so a second click while Connecting is ignored. The
        /// launch request runs on a worker task so the UI thread is not blocked.
        /// </summary>
        private void Button_Click_Launch(object sender, RoutedEventArgs e)
        {
            LogWriter.Debug("Button Launch start");

            Button connectButton = (Button)sender;
            int buttonIndex = (int)connectButton.Tag;
            ConnectionItemModel connInfo = connections[buttonIndex];

            if (connInfo.ConnectionStatus == ViewerConnectionStatus.NotConnected)
            {
                // SendTime and IsResponseAwaiting are what the timer and OnHostStarted check.
                // OnHostStarted only starts a viewer for a row still awaiting a reply.
                connInfo.ConnectionStatus = ViewerConnectionStatus.Connecting;
                connInfo.SendTime = DateTime.Now;
                connInfo.IsResponseAwaiting = true;
                lvComputers.ItemsSource = null;
                lvComputers.ItemsSource = this.connections;
                // Turning the timer on here means a reply never arriving clears the row after
                // about 10 to 13 seconds.
                startConnectionTimer();

                LogWriter.Debug("UDP status - " + isUDPEnabled + "Remove Wallpaper status - " + isRemoveWallpaperEnabled);
                var hostId = connInfo.HostDetail.machine_id;
                // The host ID is captured into a local so the task does not depend on the row or
                // the list, which a refresh may replace.
                _ = Task.Run(async () =>
                {
                    await Launch(hostId);
                });
            }
            LogWriter.Debug("Button Launch end");
        }

        /// <summary>
        /// Reads the feature fields when it runs on the worker task, so a settings change made just
        /// before still applies.
        /// </summary>
        async Task Launch(string hostMachineID)
        {
            LogWriter.Debug("MainWin Launch start");
            LogWriter.Debug("MainWin Launch param, udp : " + isUDPEnabled + ", Remove wallpaper : " + isRemoveWallpaperEnabled);
            await viewerService.Launch(hostMachineID, isUDPEnabled, UdpSwitchingDelay, isRemoveWallpaperEnabled);
        }

        /// <summary>
        /// Packs the proxy reply and the stored registration into start parameters. ReferenceID
        /// holds the plain host ID, which RpcAppConnector_OnViewerExit later matches against rows.
        /// </summary>
        protected void StartViewer(string hostMachineId, string hostDescription, string serverUrl, bool useSSL, RpcAppFeatures appFeatures)
        {
            RpcAppStartParam newInfo = new RpcAppStartParam();

            newInfo.ReferenceID = hostMachineId;
            newInfo.Url = serverUrl;
            newInfo.UseSSL = useSSL;
            // Combines host and viewer IDs. For example H_abc with viewer V_xyz gives H_abc_V_xyz.
            newInfo.MachineId = hostMachineId + "_" + viewerService.GetMachineId();
            newInfo.MachineDescription = hostDescription;
            newInfo.UserName = viewerService.ConnectionData.UserName;
            newInfo.TokenOwner = viewerService.ConnectionData.UserName;
            newInfo.Token = viewerService.ConnectionData.Token;
            newInfo.AppFeatures = appFeatures;

            rpcAppConnector.startViewerApp(newInfo);
        }

        /// <summary>
        /// Resets every row whose host ID equals the exited process's ReferenceID, then forces a
        /// redraw on the UI thread.
        /// </summary>
        private void RpcAppConnector_OnViewerExit(ProcessItem obj)
        {
            this.Dispatcher.Invoke(() =>
            {
                for (int index = 0; index < this.connections.Count; index++)
                {
                    ConnectionItemModel item = this.connections[index];
                    if (item.HostDetail.machine_id == obj.StartParam.ReferenceID)
                    {
                        item.ConnectionStatus = ViewerConnectionStatus.NotConnected;
                    }
                }
                lvComputers.ItemsSource = null;
                lvComputers.ItemsSource = this.connections;
            });
        }

        /// <summary>
        /// Handles the host's launch reply on the UI thread. It reads the server address and
        /// feature flags, then starts a viewer for the first matching row that is still awaiting a
        /// reply.
        /// </summary>
        private void ViewerService_OnHostStarted(ReceiveMessageModel receiveData)
        {
            {
                this.Dispatcher.Invoke(() =>
                {
                    Dictionary<string, string> fields = receiveData.getParams();

                    String serverUrl = ReceiveMessageModel.GetStringParam(fields, "serverUrl");
                    bool useSSL = ReceiveMessageModel.GetBoolParam(fields, "useSSL", true);
                    // With no server URL nothing is started and the row keeps waiting. The timer
                    // then resets it once 10 seconds have passed.
                    if (String.IsNullOrEmpty(serverUrl))
                    {
                        return;
                    }

                    RpcAppFeatures appFeatures = new RpcAppFeatures();
                    
                    appFeatures.EnableUDP = ReceiveMessageModel.GetBoolParam(fields, "enableUDP", false);
                    int iUDPSwitchingDelay = ReceiveMessageModel.GetIntParam(fields, "udpSwitchingDelay", 3);

                    appFeatures.EnableFileTransfer = ReceiveMessageModel.GetBoolParam(fields, "enableFT", false);
                    appFeatures.EnableBHS = ReceiveMessageModel.GetBoolParam(fields, "enableBHS", false);
                    appFeatures.EnableChat = ReceiveMessageModel.GetBoolParam(fields, "enableChat", false);
                    appFeatures.EnableClipboard = ReceiveMessageModel.GetBoolParam(fields, "enableClipboard", false);
                    appFeatures.EnableBlockInput = ReceiveMessageModel.GetBoolParam(fields, "enableBlockInput", false);
                    appFeatures.EnableTakeScreenshot = ReceiveMessageModel.GetBoolParam(fields, "enableTakeScreenshot", false);
                    appFeatures.EnableWhiteboard = ReceiveMessageModel.GetBoolParam(fields, "enableWhiteboard", false);
                    appFeatures.EnableRecording = ReceiveMessageModel.GetBoolParam(fields, "enableRecording", false);
                    appFeatures.EnableRestart = ReceiveMessageModel.GetBoolParam(fields, "enableRestart", false);

                    LogWriter.Debug("Features Enabled: " + appFeatures + ", UDP Switching Delay: " + UdpSwitchingDelay);

                    // The break stops after the first awaiting match, so one reply starts at most
                    // one viewer. A row the timer has already cleared is not started.
                    for (int index = 0; index < this.connections.Count; index++)
                    {
                        ConnectionItemModel item = this.connections[index];
                        if (item.HostDetail.machine_id == receiveData.from_machine_id)
                        {
                            if (item.IsResponseAwaiting)
                            {
                                item.IsResponseAwaiting = false;
                                StartViewer(receiveData.from_machine_id, item.HostDetail.host_name, serverUrl, useSSL, appFeatures);
                                break;
                            }
                        }
                    }
                });
            }
        }

        

        /// <summary>
        /// Only host_os "1" with status "1" or "0" gets an icon. Any other case leaves the base
        /// path, which does not end in .png, so an empty string is returned and SetHostList uses
        /// its fallback icon.
        /// </summary>
        private string GetIconFromOSType(HostDetail hs)
        {
            string icon = "pack://application:,,,/Resources/";

            if (hs.host_os == "1")
            {
                if (hs.host_status == "1")
                    icon += "windows_online.png";
                else if (hs.host_status == "0")
                    icon += "windows_offline.png";
            }
            return icon.EndsWith(".png") ? icon : String.Empty;
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes. The field is non-null for exactly that span,
        /// which is when UpdateHostList skips work.
        /// </summary>
        private void ShowRegistration()
        {
            settings = new Settings();
            settings.Owner = this;
            settings.OnTryConnect += Settings_OnTryConnect;
            settings.ShowDialog();
            settings = null;
            UpdateHostList();
        }

        /// <summary>
        /// Re-reads registration validity after the dialog closes, since the dialog's connect
        /// attempt may have changed it.
        /// </summary>
        private void ShowEmailRegistration()
        {
            emailSettings = new EmailSettings();
            emailSettings.Owner = this;
            emailSettings.OnTryConnect += Settings_OnTryConnect;
            emailSettings.ShowDialog();
            emailSettings = null;
            IsRegistrationValid = StorageFactory.DefaultStorage.IsRegistrationValidHost();
            UpdateHostList();
        }
        
        /// <summary>
        /// If registered, this acts as logout after a confirmation. Otherwise it opens email
        /// registration.
        /// </summary>
        private async void Button_Click_Settings(object sender, RoutedEventArgs e)
        {
            if (StorageFactory.DefaultStorage.IsRegistrationValidHost())
            {
                if(MessageBoxResult.Yes != MessageBox.Show("Are you sure to logout?", "CalvaBex Performance", MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return;
                }
                // Viewer processes are closed and the service socket is closed before the stored
                // registration is blanked.
                rpcAppConnector.CloseAllApps();
                await viewerService.Close();
                StorageFactory.DefaultStorage.RegisterHost(new RegistrationData { EmailAddress = String.Empty, BrokerServer = String.Empty, Token = String.Empty, UserName = String.Empty, MachineID = String.Empty });
                StorageFactory.DefaultStorage.SetRegistrationValidHost(false);
                StorageFactory.DefaultStorage.RegisterAsHost(false);
                StorageFactory.DefaultStorage.EnableHost(false);
                IsRegistrationValid = false;
                EmailAddress = String.Empty;
                UpdateHostRegistrationStatus();
                NotifyRegistrationUpdate();
                QuitConnection();
                ClearHostList();
            }
            else
            {
                ShowEmailRegistration();
            }
        }

        /// <summary>
        /// Stops the running loop, resets the service, then starts a fresh connect loop from stored
        /// registration.
        /// </summary>
        void RestartConnection() //added - client do not connect if IP address change
        {
            LogWriter.Debug("RestartConnection");

            QuitConnection();
            viewerService.RestartService();
            ConnectToProxyServer();
        }

        /// <summary>
        /// Raised by the registration dialogs. It reports whether the service is connected back
        /// through connectionSettings.Connected.
        /// </summary>
        private void Settings_OnTryConnect(ConnectionSettings connectionSettings)
        {
            ClearHostList();
            rpcAppConnector.CloseAllApps();
            if (!viewerService.Connected)
            {
                try
                {
                    viewerService.RestartService();
                    // Blocks the calling thread until the one connect attempt in
                    // ConnectToProxyAsync finishes, so Connected below reflects its outcome. A
                    // failure is only logged.
                    Task.Run(ConnectToProxyAsync).Wait();
                }
                catch (Exception e)
                {
                    LogWriter.Error("Error while trying to connect with the registration details: " + e.Message);
                }
            }
            connectionSettings.Connected = viewerService.Connected;
            NotifyRegistrationUpdate();
        }

        /// <summary>
        /// A valid stored registration connects right away. Otherwise the user is sent to email
        /// registration.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IsRegistrationValid = StorageFactory.DefaultStorage.IsRegistrationValidHost();
            if (IsRegistrationValid)
            {
                ConnectToProxyServer();
            }
            else
            {
                ShowEmailRegistration();
            }
        }

        /// <summary>
        /// Sets both bound texts from the stored host flag: Remove when registered, Configure when
        /// not.
        /// </summary>
        private void UpdateHostRegistrationStatus()
        {
            bool bRegistration = StorageFactory.DefaultStorage.IsRegisteredAsHost();

            RegisterHostStatusText = (bRegistration ? "Remove" : "Configure") + " this PC as Host";
            RegisterHostStatusTooltipText = "Click this button to " + (bRegistration ? "remove" : "configure") + " this PC as CalvaBex Host";
        }

        /// <summary>
        /// Toggles this PC's host registration. Enabling asks for a personal key through a dialog;
        /// removing stores an empty key.
        /// </summary>
        private void Button_Click_RegisterHost(object sender, RoutedEventArgs e)
        {
            bool bRegistration = StorageFactory.DefaultStorage.IsRegisteredAsHost();

            String encryptedPersonalKey = String.Empty;
            if (!bRegistration)
            {
                ConfigureHost confighost = new ConfigureHost();
                confighost.Owner = this;
                bool? dialogResult = confighost.ShowDialog();

                // Only an explicit false result cancels. A null result goes on with whatever
                // PersonalKey the dialog holds.
                if (dialogResult.HasValue && !dialogResult.Value)
                    return;

                encryptedPersonalKey = CredentialManager.Instance.encrypt(confighost.PersonalKey);
            }

            StorageFactory.DefaultStorage.RegisterAsHost(!bRegistration);
            StorageFactory.DefaultStorage.EnableHost(!bRegistration);
            StorageFactory.DefaultStorage.SetPersonalKey(encryptedPersonalKey);
            UpdateHostRegistrationStatus();
            NotifyRegistrationUpdate();
        }


        /// <summary>
        /// Sets both stop flags so the connect loop and any reconnect loop leave at their next
        /// check. It then blocks the calling thread for one second.
        /// </summary>
        private void QuitConnection()
        {
            viewerService.QuitConnection(); 
            bQuitConnection = true;
            bQuitReConnection = true;
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Stops the loops before closing the viewer apps and the notifier.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            LogWriter.Debug("Viewer Closing");
            QuitConnection();
            rpcAppConnector.CloseAllApps();
            CalvaBexNotifier.Instance.Stop();
        }

        private void NotifyRegistrationUpdate()
        {
            CalvaBexNotifier.Instance.NotifyRegistrationStatusUpdate();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Copies the dialog's values back into the fields once it closes. Later launches use the
        /// new values, whatever button closed the dialog.
        /// </summary>
        private void buttonAppSettings_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Debug("Button app settings click start ");
            appSettings = new AppSettings();
            appSettings.Owner = this;
            appSettings.ShowDialog();
            isUDPEnabled = appSettings.IsUDPEnabled;
            UdpSwitchingDelay = appSettings.UDPSwitchingDelay;
            isRemoveWallpaperEnabled = appSettings.HideWallPaper;
            LogWriter.Debug("Button app settings click, udp : " + isUDPEnabled + ", Remove Wallpaper : " + isRemoveWallpaperEnabled);
            appSettings = null;
            LogWriter.Debug("Button app settings click end ");
        }

        /// <summary>
        /// Runs until bQuitConnection is set. Each pass connects if needed, or otherwise waits for
        /// one message; events raised while reading update the window.
        /// </summary>
        void ConnectToProxyServerThread()
        {
            // Recorded so ReConnectToProxyServerThread can wait for this loop to end.
            connectionLoop = Thread.CurrentThread;
            while (!bQuitConnection)
            {
                try
                {
                    if (!viewerService.Connected && !bQuitConnection)
                    {
                        // Blocks this thread for the whole attempt. A thrown exception is logged
                        // by the outer catch and the loop tries again.
                        viewerService.ConnectOnly().Wait();
                    }
                    if (!viewerService.Connected)
                    {
                        // While disconnected the list is emptied and the loop waits a second, so
                        // retries happen about once per second.
                        this.ClearHostList();
                        Thread.Sleep(1000);
                    }
                    else if (!bQuitConnection)
                    {
                        {
                            try
                            {
                                // Errors from a single read are logged here so the loop keeps
                                // going.
                                viewerService.ReceiveOnce().Wait();
                            }
                            catch (Exception e)
                            {
                                LogWriter.Debug("ConnectToProxyServer - Error : " + e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Error("Error in connect thread:" + e.Message);
                }
            }
            // Runs on every exit from the loop, waiting at most two seconds for the service to
            // close.
            viewerService.Close().Wait(2000);
        }

        /// <summary>
        /// Retries ConnectOnly every half second until connected or told to quit. Only if connected
        /// does it start a new main loop.
        /// </summary>
        void ReConnectToProxyServerThread()
        {
            // The loop whose socket closed is let finish first: its closing Close() would
            // otherwise drop the new connection, or it would run on beside the new loop.
            connectionLoop?.Join();
            while (!bQuitReConnection)
            {
                if(viewerService.Connected)
                {
                    break;
                }
                try
                {
                    viewerService.ConnectOnly().Wait();
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    LogWriter.Error("Error in ReConnect thread:" + e.Message);
                }
            }
            // Also true when the loop was ended by bQuitReConnection just after a connect
            // succeeded, so the main loop is still started.
            if (viewerService.Connected)
            {
                bQuitConnection = false;
                RegistrationData registerData;
                StorageFactory.DefaultStorage.GetRegistrationDataHost(out registerData);
                EmailAddress = registerData.EmailAddress;

                viewerService.ConnectionData = registerData;
                Thread connectionThread = new Thread(ConnectToProxyServerThread);
                connectionThread.Start();
            }
        }

        void initializeConnectionTimer()
        {
            connectionTimer = new DispatcherTimer();
            connectionTimer.Interval = TimeSpan.FromSeconds(3);
            connectionTimer.Tick += connectionTimer_Tick;
            connectionTimer.Start();
            // Start followed by IsEnabled = false leaves the timer created but stopped. Setting
            // IsEnabled back to true restarts it.
            connectionTimer.IsEnabled = false;
        }

        /// <summary>
        /// Does nothing if the timer is already running, so several clicks share one timer.
        /// </summary>
        void startConnectionTimer()
        {
            if (!connectionTimer.IsEnabled)
                connectionTimer.IsEnabled = true;
        }

        /// <summary>
        /// Turns itself off once no row awaits a reply. Otherwise it clears rows waiting more than
        /// 10 seconds and redraws.
        /// </summary>
        void connectionTimer_Tick(object sender, EventArgs e)
        {
            if (!connections.Exists(x => x.IsResponseAwaiting == true))
            {
                connectionTimer.IsEnabled = false;
                return;
            }

            connections.ForEach(x =>
            {
                if (x.IsResponseAwaiting)
                {
                    // With a 3-second tick, a row sent at t=0 is still waiting at 9 seconds and is
                    // cleared at the tick near 12 seconds.
                    if (DateTime.Now.Subtract(x.SendTime).TotalSeconds > 10)
                    {
                        x.ConnectionStatus = ViewerConnectionStatus.NotConnected;
                        x.IsResponseAwaiting = false;
                    }
                }
            });
            
            // Redraws on every tick while any row was waiting, even if no row changed.
            lvComputers.ItemsSource = null;
            lvComputers.ItemsSource = this.connections;
        }
    }
}
