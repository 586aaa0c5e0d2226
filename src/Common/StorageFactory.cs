/*
 * Keeps the program's settings in one JSON file under the user's roaming application data folder,
 * reached through the shared DefaultStorage. Every getter deserializes the whole file again, and
 * every setter loads it, changes one field and rewrites the whole file under one lock, so nothing
 * is cached between calls. StoredSettings is the file's shape, and its field initializers give the
 * values seen when the file is missing.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace CalvaBex.Common
{
    public static class StorageFactory
    {
        /// <summary>
        /// The same folder holds LanmeVex.log, written by LogWriter; the folder is created on first
        /// write, not here.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvaBex", "LanmeVex");

        public static SettingsStorage DefaultStorage { get; } = new SettingsStorage(Path.Combine(DataFolder, "settings.json"));
    }

    public class Features
    {
        public bool EnableUDP = true;
        public bool EnableHideWallpaper;
    }

    public class AccessControlSettings
    {
        public bool EnableWindowsAuthentication;
    }

    class StoredSettings
    {
        public Features Features = new Features();
        public int UDPSwitchingDelay = 3;
        public AccessControlSettings AccessControl = new AccessControlSettings();
        public RegistrationData Registration = new RegistrationData();
        public bool RegistrationValid;
        public bool RegisteredAsHost;
        public bool HostEnabled;
        public string PersonalKey = String.Empty;
    }

    /// <summary>
    /// The stored settings: one JSON file, read again by every call, so each change is seen by
    /// every later call and start. Nothing stored gives UDP on, delay 3 and the rest off or empty.
    /// </summary>
    public class SettingsStorage
    {
        /// <summary>
        /// This lock belongs to each instance, so it orders only calls made through the same
        /// SettingsStorage object, such as DefaultStorage; C# locks are reentrant, which lets
        /// Update call Load while holding it.
        /// </summary>
        readonly object fileLock = new object();

        public string FilePath { get; }

        public SettingsStorage(string filePath)
        {
            FilePath = filePath;
        }

        StoredSettings Load()
        {
            lock (fileLock)
            {
                return File.Exists(FilePath) ? JsonConvert.DeserializeObject<StoredSettings>(File.ReadAllText(FilePath)) : new StoredSettings();
            }
        }

        void Update(Action<StoredSettings> change)
        {
            lock (fileLock)
            {
                // Loading inside the lock and writing before releasing it keeps two setters from
                // both loading the old file, where the later write would drop the earlier change.
                StoredSettings settings = Load();
                change(settings);
                // Creates the data folder on the first save; reads need no folder because a
                // missing file gives defaults.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }

        public Features GetFeatures()
        {
            // The result is a fresh copy of what the file holds, so changing it does not reach the
            // file; only the setters below do.
            return Load().Features;
        }

        public int GetUDPSwitchingDelay()
        {
            return Load().UDPSwitchingDelay;
        }

        public AccessControlSettings GetAccessControlSettings()
        {
            return Load().AccessControl;
        }

        public void SetUDPEnabled(bool enabled)
        {
            Update(s => s.Features.EnableUDP = enabled);
        }

        public void SetUDPSwitchingDelay(int delay)
        {
            Update(s => s.UDPSwitchingDelay = delay);
        }

        public void SetRemoveWallpaperEnabled(bool enabled)
        {
            Update(s => s.Features.EnableHideWallpaper = enabled);
        }

        public void EnableWindowsAuthentication(bool enabled)
        {
            Update(s => s.AccessControl.EnableWindowsAuthentication = enabled);
        }

        public void GetRegistrationDataHost(out RegistrationData registrationData)
        {
            registrationData = Load().Registration;
        }

        /// <summary>
        /// Stores the registration; false when it cannot be saved.
        /// </summary>
        public bool RegisterHost(RegistrationData registrationData)
        {
            // The other setters let a file error reach the caller, but this one logs it and
            // returns false.
            try
            {
                Update(s => s.Registration = registrationData);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error saving registration data: " + ex.Message);
                return false;
            }
        }

        public void SetRegistrationValidHost(bool valid)
        {
            Update(s => s.RegistrationValid = valid);
        }

        public bool IsRegistrationValidHost()
        {
            return Load().RegistrationValid;
        }

        public void RegisterAsHost(bool registered)
        {
            Update(s => s.RegisteredAsHost = registered);
        }

        public bool IsRegisteredAsHost()
        {
            return Load().RegisteredAsHost;
        }

        public void EnableHost(bool enabled)
        {
            Update(s => s.HostEnabled = enabled);
        }

        public void SetPersonalKey(string encryptedKey)
        {
            Update(s => s.PersonalKey = encryptedKey);
        }
    }
}
