/*
 * Keeps the app settings in one lazily created instance, loaded from config.json under the user's
 * roaming application-data folder on first access. Properties pass straight through to an
 * AppConfig object, and setters change only memory until Save writes the whole object back. Load
 * uses a fresh AppConfig when the file is missing, unreadable or deserializes to null. It then
 * derives a device id and a language, saving after each, while DNS and proxy-mode defaults are
 * applied in memory only. AppConfig is the serialized shape, with snake_case JSON keys.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace TELDALIO.Client.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Created on the first read of Instance; the constructor runs Load, so every property read
        /// after that sees a populated _config.
        /// </summary>
        private static ConfigService? _instance;
        private readonly string _configPath;
        /// <summary>
        /// Never null after construction, because every branch of Load assigns an AppConfig before
        /// its defaults are applied.
        /// </summary>
        private AppConfig _config;

        public static ConfigService Instance => _instance ??= new ConfigService();

        private ConfigService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var teldalioDir = Path.Combine(appData, "TELDALIO");
            // CreateDirectory does nothing if the folder already exists; the folder must exist
            // before Save can write config.json into it.
            Directory.CreateDirectory(teldalioDir);
            _configPath = Path.Combine(teldalioDir, "config.json");
            Load();
        }

        public string DeviceId
        {
            get => _config.DeviceId;
            set => _config.DeviceId = value;
        }

        public string Language
        {
            get => _config.Language;
            set => _config.Language = value;
        }

        public string DnsServer
        {
            get => _config.DnsServer;
            set => _config.DnsServer = value;
        }

        public string LastNodeId
        {
            get => _config.LastNodeId;
            set => _config.LastNodeId = value;
        }

        public string ProxyMode
        {
            get => _config.ProxyMode;
            set => _config.ProxyMode = value;
        }

        public bool SmartModeForceGlobal
        {
            get => _config.SmartModeForceGlobal;
            set => _config.SmartModeForceGlobal = value;
        }

        /// <summary>
        /// The force-global flag overrides the stored mode: ProxyMode "smart" with the flag true
        /// gives "global", and with it false gives "smart". The null fallback covers a ProxyMode
        /// set to null after Load.
        /// </summary>
        public string EffectiveProxyMode => _config.SmartModeForceGlobal ? "global" : (_config.ProxyMode ?? "global");

        private void Load()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    var json = File.ReadAllText(_configPath);
                    // A null result, for example from a file holding only the JSON literal null,
                    // also falls back to defaults.
                    _config = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                }
                else
                {
                    _config = new AppConfig();
                }
            }
            catch
            {
                // Any read or parse error discards the file's contents, and the next Save
                // overwrites the file with defaults plus derived values.
                _config = new AppConfig();
            }

            // Derived values are persisted at once, so the device id stays the same across runs
            // even when GetMachineGuid falls back to a random GUID.
            if (string.IsNullOrEmpty(_config.DeviceId))
            {
                _config.DeviceId = GetMachineGuid();
                Save();
            }

            if (string.IsNullOrEmpty(_config.Language))
            {
                _config.Language = DetectSystemLanguage();
                Save();
            }

            // These two defaults are set in memory only; the file keeps the empty values until
            // something calls Save.
            if (string.IsNullOrEmpty(_config.DnsServer))
            {
                _config.DnsServer = "system";
            }

            if (string.IsNullOrEmpty(_config.ProxyMode))
            {
                _config.ProxyMode = "global";
            }
        }

        /// <summary>
        /// Reads the Windows MachineGuid value under HKLM; a missing key, access error, or
        /// non-string or empty value yields a new random GUID that differs on every call.
        /// </summary>
        private string GetMachineGuid()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrEmpty(guid))
                {
                    return guid;
                }
            }
            catch { }

            return Guid.NewGuid().ToString();
        }

        public string GetOsVersion()
        {
            try
            {
                // For example, version 10.0.22631 gives "Windows 10.0 Build 22631".
                return $"Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor} Build {Environment.OSVersion.Version.Build}";
            }
            catch
            {
                return "Windows";
            }
        }

        public string GetDeviceModel()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// Maps the current UI culture to one of the supported language codes, and any other
        /// language or any error yields "en".
        /// </summary>
        private string DetectSystemLanguage()
        {
            try
            {
                var culture = System.Globalization.CultureInfo.CurrentUICulture;
                var lang = culture.TwoLetterISOLanguageName.ToLower();
                var name = culture.Name;

                // Chinese is split by script: names containing TW, HK or Hant, such as zh-TW or
                // zh-Hant-HK, give "zh-Hant", while others such as zh-CN give "zh-Hans".
                return lang switch
                {
                    "zh" => (name.Contains("TW") || name.Contains("HK") || name.Contains("Hant")) ? "zh-Hant" : "zh-Hans",
                    "en" => "en",
                    "es" => "es",
                    "hi" => "hi",
                    "ar" => "ar",
                    "pt" => "pt",
                    "fr" => "fr",
                    "ru" => "ru",
                    _ => "en"
                };
            }
            catch
            {
                return "en";
            }
        }

        /// <summary>
        /// Serializes the whole config as indented JSON and replaces the file; write errors are
        /// swallowed, so callers cannot tell whether the save succeeded.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                File.WriteAllText(_configPath, json);
            }
            catch { }
        }
    }

    /// <summary>
    /// The JsonProperty attributes fix the snake_case keys in config.json, so renaming these
    /// properties does not change the file format; keys missing from the file stay null, or false
    /// for the bool.
    /// </summary>
    public class AppConfig
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("dns_server")]
        public string DnsServer { get; set; }

        [JsonProperty("last_node_id")]
        public string LastNodeId { get; set; }

        [JsonProperty("proxy_mode")]
        public string ProxyMode { get; set; }

        [JsonProperty("smart_mode_force_global")]
        public bool SmartModeForceGlobal { get; set; }
    }
}
