#pragma warning disable 1591

namespace CalvaBex.Viewer
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    
    
    /// <summary>
    /// AppSettings
    /// </summary>
    public class AppSettings : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector {
        
        private bool _udpEnabled = true;
        
        private int _udpSwitchingDelay = 3;
        
        private bool _hideWallpaper;
        
        private bool _windowsAuthEnabled;
        
        internal System.Windows.Controls.CheckBox checkBoxEnableUDP;
        
        internal System.Windows.Controls.TextBox txtUdpDelay;
        
        internal System.Windows.Controls.CheckBox checkBoxEnableRemoveWallpaper;
        
        internal System.Windows.Controls.CheckBox checkBoxEnableWinLogin;
        
        internal System.Windows.Controls.Button buttonSettings;
        
        internal System.Windows.Controls.Button buttonCancel;
        
        private bool _contentLoaded;
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public bool IsUDPEnabled {
            get {
                return this._udpEnabled;
            }
            set {
                this._udpEnabled = value;
                this.OnPropertyChanged("IsUDPEnabled");
            }
        }
        
        public bool HideWallPaper {
            get {
                return this._hideWallpaper;
            }
            set {
                this._hideWallpaper = value;
                this.OnPropertyChanged("HideWallPaper");
            }
        }
        
        public bool WinAuthEnabled {
            get {
                return this._windowsAuthEnabled;
            }
            set {
                this._windowsAuthEnabled = value;
                this.OnPropertyChanged("WinAuthEnabled");
            }
        }
        
        public int UDPSwitchingDelay {
            get {
                return this._udpSwitchingDelay;
            }
            set {
                this._udpSwitchingDelay = value;
                this.OnPropertyChanged("UDPSwitchingDelay");
            }
        }
        
        public void OnPropertyChanged(string name) {
            System.ComponentModel.PropertyChangedEventHandler vEvent = this.PropertyChanged;
            if ((vEvent != null)) {
                vEvent(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        
        public AppSettings() {
            this.InitializeComponent();
            this.DataContext = this;
            this.LoadAppSettings();
        }
        
        /// <summary>
        /// Load application settings
        /// </summary>
        private void LoadAppSettings() {
            this.IsUDPEnabled = CalvaBex.Common.StorageFactory.DefaultStorage.GetFeatures().EnableUDP;
            this.UDPSwitchingDelay = CalvaBex.Common.StorageFactory.DefaultStorage.GetUDPSwitchingDelay();
            this.HideWallPaper = CalvaBex.Common.StorageFactory.DefaultStorage.GetFeatures().EnableHideWallpaper;
            this.WinAuthEnabled = CalvaBex.Common.StorageFactory.DefaultStorage.GetAccessControlSettings().EnableWindowsAuthentication;
        }
        
        /// <summary>
        /// Save the app settings
        /// </summary>
        private bool SaveAppSettings() {
            bool retVal = false;
            try {
                int delay;
                if ((int.TryParse(this.txtUdpDelay.Text, out delay) == false)) {
                    System.Windows.MessageBox.Show("UDP Switching delay should be a valid number", "LanmeVex", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return retVal;
                }
                CalvaBex.Common.StorageFactory.DefaultStorage.SetUDPEnabled(this.IsUDPEnabled);
                CalvaBex.Common.StorageFactory.DefaultStorage.SetUDPSwitchingDelay(delay);
                CalvaBex.Common.StorageFactory.DefaultStorage.SetRemoveWallpaperEnabled(this.HideWallPaper);
                CalvaBex.Common.StorageFactory.DefaultStorage.EnableWindowsAuthentication(this.WinAuthEnabled);
                retVal = true;
            }
            catch (System.Exception ex) {
                CalvaBex.Common.LogWriter.Error("Error saving app settings data:" + ex.Message);
            }
            return retVal;
        }
        
        private void buttonSettings_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (this.SaveAppSettings()) {
                this.Close();
            }
        }
        
        private void buttonCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/LanmeVex;component/appsettings.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                this.checkBoxEnableUDP = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 2:
                this.txtUdpDelay = ((System.Windows.Controls.TextBox)(target));
                return;
            case 3:
                this.checkBoxEnableRemoveWallpaper = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 4:
                this.checkBoxEnableWinLogin = ((System.Windows.Controls.CheckBox)(target));
                return;
            case 5:
                this.buttonSettings = ((System.Windows.Controls.Button)(target));
                
                #line 81 "..\..\..\AppSettings.xaml"
                this.buttonSettings.Click += new System.Windows.RoutedEventHandler(this.buttonSettings_Click);
                
                #line default
                #line hidden
                return;
            case 6:
                this.buttonCancel = ((System.Windows.Controls.Button)(target));
                
                #line 82 "..\..\..\AppSettings.xaml"
                this.buttonCancel.Click += new System.Windows.RoutedEventHandler(this.buttonCancel_Click);
                
                #line default
                #line hidden
                return;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }

    /// <summary>
    /// ConfigureHost
    /// </summary>
    public class ConfigureHost : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector {
        
        private string _errorMsg;
        
        internal System.Windows.Controls.PasswordBox PersonalKeyTextBox;
        
        internal System.Windows.Controls.PasswordBox ConfirmPersonalKeyTextBox;
        
        internal System.Windows.Controls.Button btnConfigure;
        
        private bool _contentLoaded;
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public ConfigureHost() {
            this.InitializeComponent();
            this.DataContext = this;
            this.Loaded += this.ConfigureHost_Loaded;
        }
        
        public string PersonalKey { get; set; }
        
        public string ConfirmPersonalKey { get; set; }
        
        public string ErrorMsg {
            get {
                return this._errorMsg;
            }
            set {
                this._errorMsg = value;
                this.OnPropertyChanged("ErrorMsg");
            }
        }
        
        public void OnPropertyChanged(string name) {
            System.ComponentModel.PropertyChangedEventHandler vEvent = this.PropertyChanged;
            if ((vEvent != null)) {
                vEvent(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        
        private void ConfigureHost_Loaded(object sender, RoutedEventArgs e) {
            this.PersonalKeyTextBox.Focus();
        }
        
        /// <summary>
        /// Validate the inputs
        /// </summary>
        private bool Validate() {
            this.ErrorMsg = string.Empty;
            this.PersonalKey = this.PersonalKeyTextBox.Password;
            this.ConfirmPersonalKey = this.ConfirmPersonalKeyTextBox.Password;
            if ((string.IsNullOrEmpty(this.PersonalKey) || string.IsNullOrWhiteSpace(this.PersonalKey))) {
                this.ErrorMsg = "Enter valid key";
                this.PersonalKeyTextBox.Focus();
                return false;
            }
            if ((string.IsNullOrEmpty(this.ConfirmPersonalKey) || string.IsNullOrWhiteSpace(this.ConfirmPersonalKey))) {
                this.ErrorMsg = "Enter valid key for confirmation";
                this.ConfirmPersonalKeyTextBox.Focus();
                return false;
            }
            if ((string.Equals(this.PersonalKey, this.ConfirmPersonalKey) == false)) {
                this.ErrorMsg = "Confirm key is not matching";
                this.ConfirmPersonalKeyTextBox.Focus();
                return false;
            }
            return true;
        }
        
        private void Configure() {
            if ((this.Validate() == false)) {
                return;
            }
            this.DialogResult = true;
            this.Close();
        }
        
        private void btnConfigure_Click(object sender, RoutedEventArgs e) {
            this.Configure();
        }
        
        private void Button_Click_Cancel(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            this.Close();
        }
        
        private void PersonalKeyTextBox_KeyDown(object sender, KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Return)) {
                this.Configure();
            }
        }
        
        private void ConfirmPersonalKeyTextBox_KeyDown(object sender, KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Return)) {
                this.Configure();
            }
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/LanmeVex;component/configurehost.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                this.PersonalKeyTextBox = ((System.Windows.Controls.PasswordBox)(target));
                
                #line 116 "..\..\..\ConfigureHost.xaml"
                this.PersonalKeyTextBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.PersonalKeyTextBox_KeyDown);
                
                #line default
                #line hidden
                return;
            case 2:
                this.ConfirmPersonalKeyTextBox = ((System.Windows.Controls.PasswordBox)(target));
                
                #line 125 "..\..\..\ConfigureHost.xaml"
                this.ConfirmPersonalKeyTextBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.ConfirmPersonalKeyTextBox_KeyDown);
                
                #line default
                #line hidden
                return;
            case 3:
                this.btnConfigure = ((System.Windows.Controls.Button)(target));
                
                #line 137 "..\..\..\ConfigureHost.xaml"
                this.btnConfigure.Click += new System.Windows.RoutedEventHandler(this.btnConfigure_Click);
                
                #line default
                #line hidden
                return;
            case 4:
                
                #line 140 "..\..\..\ConfigureHost.xaml"
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click_Cancel);
                
                #line default
                #line hidden
                return;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }

    /// <summary>
    /// EmailSettings
    /// </summary>
    public class EmailSettings : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector {
        
        private bool _hasValidEmail;
        
        private string emailAddress;
        
        private string brokerServer;
        
        private string userName;
        
        private string token;

        private bool enableControls = true;

        internal System.Windows.Controls.TextBox EmailTextBox;
        
        private bool _contentLoaded;
        
        public event System.Action<ConnectionSettings> OnTryConnect;
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public EmailSettings() {
            this.InitializeComponent();
            this.DataContext = this;
            this.LoadRegistrationData();
            this.Loaded += this.EmailSettings_Loaded;
        }
        
        private void EmailSettings_Loaded(object sender, RoutedEventArgs e) {
            this.EmailTextBox.Focus();
        }

        public bool HasValidEmail {
            get {
                return this._hasValidEmail;
            }
            set {
                this._hasValidEmail = value;
                this.OnPropertyChanged("HasValidEmail");
            }
        }

        public bool EnableControls {
            get {
                return this.enableControls;
            }
            set {
                this.enableControls = value;
                this.OnPropertyChanged("EnableControls");
            }
        }

        public string EmailAddress {
            get {
                return this.emailAddress;
            }
            set {
                this.emailAddress = value;
                this.OnPropertyChanged("EmailAddress");
            }
        }
        
        public string BrokerServer {
            get {
                return this.brokerServer;
            }
            set {
                this.brokerServer = value;
                this.OnPropertyChanged("BrokerServer");
            }
        }
        
        public string UserName {
            get {
                return this.userName;
            }
            set {
                this.userName = value;
                this.OnPropertyChanged("UserName");
            }
        }
        
        public string Token {
            get {
                return this.token;
            }
            set {
                this.token = value;
                this.OnPropertyChanged("Token");
            }
        }
        
        public void OnPropertyChanged(string name) {
            System.ComponentModel.PropertyChangedEventHandler vEvent = this.PropertyChanged;
            if ((vEvent != null)) {
                vEvent(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        
        private void EmailTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                string s = (sender as TextBox).Text;
                System.Net.Mail.MailAddress m = new System.Net.Mail.MailAddress(s);
                this.HasValidEmail = (m.Address == s);
            } catch  {
                this.HasValidEmail = false;
            }
        }
        
        private void Button_Click_Cancel(object sender, RoutedEventArgs e) {
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)) {
                CalvaBex.Common.RegistrationData data = CalvaBex.Common.RegistrationData.TestData;
                this.BrokerServer = data.BrokerServer;
                this.UserName = data.UserName;
                this.Token = data.Token;
                return;
            }
            this.Close();
        }
        
        private bool Validate() {
            if (this.HasValidEmail == false) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load registration data
        /// </summary>
        private void LoadRegistrationData() {
            CalvaBex.Common.RegistrationData registrationData;
            CalvaBex.Common.StorageFactory.DefaultStorage.GetRegistrationDataHost(out registrationData);
            this.EmailAddress = registrationData.EmailAddress;
            this.BrokerServer = registrationData.BrokerServer;
            this.UserName = registrationData.UserName;
            this.Token = registrationData.Token;
        }
        
        /// <summary>
        /// Save the registration data to storage
        /// </summary>
        private bool SaveRegistrationData(CalvaBex.Common.RegistrationData registrationData) {
            if (CalvaBex.Common.StorageFactory.DefaultStorage.RegisterHost(registrationData) == false) {
                System.Windows.MessageBox.Show(this, "Error saving registration details", "CalvaBex Performance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            ConnectionSettings settings = new ConnectionSettings {
                Data = registrationData,
                Connected = false,
            };
            if ((this.OnTryConnect != null)) {
                this.OnTryConnect(settings);
                if ((settings.Connected == false)) {
                    CalvaBex.Common.StorageFactory.DefaultStorage.SetRegistrationValidHost(false);
                    System.Windows.MessageBox.Show(this, "Error connecting to the server. Please check the registration data", "CalvaBex Performance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    } else {
                    CalvaBex.Common.StorageFactory.DefaultStorage.SetRegistrationValidHost(true);
                    System.Windows.MessageBox.Show(this, "Registration successful. Start and enjoy remoting", "CalvaBex Performance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            return settings.Connected;
        }
        
        private void Button_Click_Register(object sender, RoutedEventArgs e) {
            this.Register();
        }

        private void EmailTextBox_KeyDown(object sender, KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Return)) {
                this.EmailAddress = this.EmailTextBox.Text;
                this.Register();
            }
        }

        private async void Register() {
            if ((this.Validate() == false)) {
                return;
            }
            if (!CalvaBex.Common.SystemUtils.GetNetConnectionStatus(2, 2000)) {
                MessageBox.Show(this, "Please Check your network connection.", "CalvaBex Performance", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            this.EnableControls = false;
            CalvaBex.Common.RegistrationData data = await this.GetUserRegistrationData();
            if (data == null) {
                this.EnableControls = true;
                return;
            }
            if (this.SaveRegistrationData(data) == false) {
                this.EnableControls = true;
                return;
            }
            this.EnableControls = true;
            this.Close();
        }

        private async System.Threading.Tasks.Task<CalvaBex.Common.RegistrationData> GetUserRegistrationData() {
            try {
                System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();
                long ticksNow = System.DateTime.Now.Ticks;
                System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(new[]
                {
                            new System.Collections.Generic.KeyValuePair<string, string>("username", this.EmailAddress),
                            new System.Collections.Generic.KeyValuePair<string, string>("machine_id", CalvaBex.Common.SystemUtils.GetViewerLoginMachineID()),
                            new System.Collections.Generic.KeyValuePair<string, string>("host_description", System.Environment.MachineName+ticksNow.ToString()),
                            new System.Collections.Generic.KeyValuePair<string, string>("os", "windows")});
                System.IO.Stream stream = await (await client.PostAsync("https://api.service.example/v1/configureClients", content)).Content.ReadAsStreamAsync();
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) {
                    string result = await reader.ReadToEndAsync();
                    CalvaBex.Common.LogWriter.Debug("Email registration data length:" + result.Length);
                    if (string.IsNullOrEmpty(result)) {
                        MessageBox.Show(this, "Email is not registered.", "CalvaBex Performance", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }
                    Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(result);
                    if (json != null) {
                        if (json["error"] != null  && json["message"] != null) {
                            MessageBox.Show(this, json["message"].ToString(), "CalvaBex Performance", MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }
                        if ((json["proxy_topic"] != null) && (json["broker_server"] != null) && (json["access_token"] != null)) {
                            return new CalvaBex.Common.RegistrationData { EmailAddress = this.EmailAddress, UserName = json["proxy_topic"].ToString(), BrokerServer = "wss://" + json["broker_server"].ToString(), Token = json["access_token"].ToString(), MachineID = CalvaBex.Common.SystemUtils.GetMacAddress() };
                        }
                    }
                }
            } catch (Exception ex) {
                CalvaBex.Common.LogWriter.Error("Exception while getting user registration data:" + ex.Message);
            }
            return null;
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/LanmeVex;component/emailsettings.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                this.EmailTextBox = ((System.Windows.Controls.TextBox)(target));
                
                #line 138 "..\..\..\EmailSettings.xaml"
                this.EmailTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.EmailTextBox_TextChanged);
                
                #line default
                #line hidden
                
                #line 139 "..\..\..\EmailSettings.xaml"
                this.EmailTextBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.EmailTextBox_KeyDown);
                
                #line default
                #line hidden
                return;
            case 2:
                
                #line 168 "..\..\..\EmailSettings.xaml"
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click_Register);
                
                #line default
                #line hidden
                return;
            case 3:
                
                #line 171 "..\..\..\EmailSettings.xaml"
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click_Cancel);
                
                #line default
                #line hidden
                return;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }

    /// <summary>
    /// Settings
    /// </summary>
    public class Settings : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector {
        
        private bool _hasValidURI;
        
        private string brokerServer;
        
        private string userName;
        
        private string token;
        
        private bool _contentLoaded;
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        public event System.Action<ConnectionSettings> OnTryConnect;
        
        public Settings() {
            this.InitializeComponent();
            this.DataContext = this;
            LoadRegistrationData();
        }
        
        public bool HasValidURI {
            get {
                return this._hasValidURI;
            }
            set {
                this._hasValidURI = value;
                this.OnPropertyChanged("HasValidURI");
            }
        }

        public string BrokerServer {
            get {
                return this.brokerServer;
            }
            set {
                this.brokerServer = value;
                this.OnPropertyChanged("BrokerServer");
            }
        }
        
        public string UserName {
            get {
                return this.userName;
            }
            set {
                this.userName = value;
                this.OnPropertyChanged("UserName");
            }
        }
        
        public string Token {
            get {
                return this.token;
            }
            set {
                this.token = value;
                this.OnPropertyChanged("Token");
            }
        }
        
        public void OnPropertyChanged(string name) {
            System.ComponentModel.PropertyChangedEventHandler vEvent = this.PropertyChanged;
            if ((vEvent != null)) {
                vEvent(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        
        private void UrlTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            System.Uri uri;
            this.HasValidURI = System.Uri.TryCreate((sender as TextBox).Text, UriKind.Absolute, out uri);
        }
        
        private void Button_Click_Cancel(object sender, RoutedEventArgs e) {
            if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)) {
                CalvaBex.Common.RegistrationData data = CalvaBex.Common.RegistrationData.TestData;
                this.BrokerServer = data.BrokerServer;
                this.UserName = data.UserName;
                this.Token = data.Token;
                return;
            }
            this.Close();
        }

        private bool Validate() {
            return true;
        }
        
        /// <summary>
        /// Load registration data
        /// </summary>
        private void LoadRegistrationData() {
            CalvaBex.Common.RegistrationData registrationData;
            CalvaBex.Common.StorageFactory.DefaultStorage.GetRegistrationDataHost(out registrationData);
            this.BrokerServer = registrationData.BrokerServer;
            this.UserName = registrationData.UserName;
            this.Token = registrationData.Token;
        }
        
        /// <summary>
        /// Save the registration data to storage
        /// </summary>
        private bool SaveRegistrationData() {
            CalvaBex.Common.RegistrationData registrationData = new CalvaBex.Common.RegistrationData {
                BrokerServer = this.BrokerServer,
                UserName = this.UserName,
                Token = this.Token,
            };
            if (CalvaBex.Common.StorageFactory.DefaultStorage.RegisterHost(registrationData) == false) {
                System.Windows.MessageBox.Show(this, "Error saving registration details", "CalvaBex Performance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return false;
            }
            ConnectionSettings settings = new ConnectionSettings {
                Data = registrationData,
                Connected = false,
            };
            if ((this.OnTryConnect != null)) {
                this.OnTryConnect(settings);
                if ((settings.Connected == false)) {
                    CalvaBex.Common.StorageFactory.DefaultStorage.SetRegistrationValidHost(false);
                    System.Windows.MessageBox.Show(this, "Error connecting to the server. Please check the registration data", "CalvaBex Performance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    } else {
                    CalvaBex.Common.StorageFactory.DefaultStorage.SetRegistrationValidHost(true);
                    System.Windows.MessageBox.Show(this, "Registration successful. Start and enjoy remoting", "CalvaBex Performance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            return settings.Connected;
        }
        
        private void Button_Click_Register(object sender, RoutedEventArgs e) {
            if ((this.Validate() == false)) {
                return;
            }
            if ((this.SaveRegistrationData() == false)) {
                return;
            }
            this.Close();
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/LanmeVex;component/settings.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                
                #line 67 "..\..\..\Settings.xaml"
                ((System.Windows.Controls.TextBox)(target)).TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.UrlTextBox_TextChanged);
                
                #line default
                #line hidden
                return;
            case 2:
                
                #line 94 "..\..\..\Settings.xaml"
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click_Register);
                
                #line default
                #line hidden
                return;
            case 3:
                
                #line 97 "..\..\..\Settings.xaml"
                ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Button_Click_Cancel);
                
                #line default
                #line hidden
                return;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }
}
