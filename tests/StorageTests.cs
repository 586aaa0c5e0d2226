/*
 * Exercises SettingsStorage through the default storage instance, and each test starts from a
 * deleted settings file. The tests replay the call sequences of MainWindow and AppSettings. They
 * then check both the getters and the JSON that Newtonsoft parses from the file on disk, so a
 * value that is never written to the file fails. One test opens a second SettingsStorage on the
 * same path, and another aims the notifier at a local UDP socket to catch what it sends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CalvaBex.Common;
using CalvaBex.Viewer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalvaBex.Tests
{
    public class StorageTests
    {
        /// <summary>
        /// The same shared instance that ClearStorage uses, so the constructor deletes the very
        /// file this instance writes.
        /// </summary>
        readonly SettingsStorage storage = StorageFactory.DefaultStorage;

        public StorageTests()
        {
            TestSetup.ClearStorage();
        }

        JObject StoredFile()
        {
            // Parses the file itself, bypassing the storage, so the assertions see what was
            // actually saved.
            return JObject.Parse(File.ReadAllText(storage.FilePath));
        }

        [Fact]
        public async Task Logout_BlanksRegistrationAndClearsHostFlags()
        {
            storage.RegisterHost(new RegistrationData { EmailAddress = "a@b.example", UserName = "u", BrokerServer = "ws://localhost:1", Token = "t", MachineID = "M" });
            storage.SetRegistrationValidHost(true);
            storage.RegisterAsHost(true);
            storage.EnableHost(true);

            // MainWindow.Button_Click_Settings, logout branch
            new RpcAppConnect().CloseAllApps();
            // A service that never connected is closed here, as on the logout path; the test only
            // needs this call not to throw.
            await new ViewerService().Close();
            // Logout stores empty strings rather than null, so the concatenation checked below is
            // empty only if every field came back empty.
            storage.RegisterHost(new RegistrationData { EmailAddress = String.Empty, BrokerServer = String.Empty, Token = String.Empty, UserName = String.Empty, MachineID = String.Empty });
            storage.SetRegistrationValidHost(false);
            storage.RegisterAsHost(false);
            storage.EnableHost(false);

            storage.GetRegistrationDataHost(out RegistrationData data);
            Assert.Equal("", data.EmailAddress + data.UserName + data.BrokerServer + data.Token + data.MachineID);
            Assert.False(storage.IsRegistrationValidHost());
            Assert.False(storage.IsRegisteredAsHost());
            // HostEnabled is checked directly in the saved JSON.
            Assert.False((bool)StoredFile()["HostEnabled"]);
        }

        [Fact]
        public void AppSettings_DefaultsThenSavedValuesReadBackFromFile()
        {
            // With no settings file present, the defaults are UDP on, a switching delay of 3, and
            // both wallpaper hiding and Windows authentication off.
            Assert.True(storage.GetFeatures().EnableUDP);
            Assert.Equal(3, storage.GetUDPSwitchingDelay());
            Assert.False(storage.GetFeatures().EnableHideWallpaper);
            Assert.False(storage.GetAccessControlSettings().EnableWindowsAuthentication);

            // AppSettings.SaveAppSettings
            storage.SetUDPEnabled(false);
            storage.SetUDPSwitchingDelay(7);
            storage.SetRemoveWallpaperEnabled(true);
            storage.EnableWindowsAuthentication(true);

            // A second instance on the same path has only the file to read from, so these values
            // prove the saves reached disk.
            SettingsStorage fresh = new SettingsStorage(storage.FilePath);
            Assert.False(fresh.GetFeatures().EnableUDP);
            Assert.Equal(7, fresh.GetUDPSwitchingDelay());
            Assert.True(fresh.GetFeatures().EnableHideWallpaper);
            Assert.True(fresh.GetAccessControlSettings().EnableWindowsAuthentication);
        }

        [Fact]
        public void RegisterHost_FalseWhenTheFileCannotBeSaved()
        {
            // GetTempFileName creates a file, so using that path as a folder makes the save fail,
            // and RegisterHost must report false rather than throw.
            string notAFolder = Path.GetTempFileName();
            Assert.False(new SettingsStorage(Path.Combine(notAFolder, "settings.json")).RegisterHost(new RegistrationData()));
            File.Delete(notAFolder);
        }

        [Fact]
        public async Task ConfigureHost_StoresFlagsAndEncryptedKey_AndNotifiesHost()
        {
            using UdpClient hostProgram = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Port 0 lets the OS pick a free UDP port, and the notifier is told to send to that
            // port.
            CalvaBexNotifier.HostPort = ((IPEndPoint)hostProgram.Client.LocalEndPoint).Port;
            CalvaBexNotifier.Instance.Start();

            // MainWindow.Button_Click_RegisterHost, configure branch
            bool bRegistration = storage.IsRegisteredAsHost();
            string encryptedPersonalKey = CredentialManager.Instance.encrypt("my key 123");
            storage.RegisterAsHost(!bRegistration);
            storage.EnableHost(!bRegistration);
            storage.SetPersonalKey(encryptedPersonalKey);
            CalvaBexNotifier.Instance.NotifyRegistrationStatusUpdate();

            Assert.True(storage.IsRegisteredAsHost());
            JObject stored = StoredFile();
            Assert.True((bool)stored["HostEnabled"]);
            string key = (string)stored["PersonalKey"];
            Assert.False(String.IsNullOrEmpty(key));
            Assert.DoesNotContain("my key 123", File.ReadAllText(storage.FilePath));
            // Encrypting the same text twice gives different strings, so the stored key cannot be
            // checked by encrypting again. The test only asserts that a key is stored and that the
            // plain text is absent.
            Assert.NotEqual(key, CredentialManager.Instance.encrypt("my key 123"));

            Task<UdpReceiveResult> received = hostProgram.ReceiveAsync();
            // The 5 second delay bounds the wait, and Assert.Same fails if the delay finishes
            // first.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(5000)));
            Assert.Equal("RegistrationStatusUpdate", Encoding.UTF8.GetString((await received).Buffer));
            CalvaBexNotifier.Instance.Stop();
        }
    }
}
