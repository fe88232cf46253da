/*
 * Checks how ConfigService fills defaults, loads and saves its settings file at
 * TELDALIO/config.json under the folder named by XDG_CONFIG_HOME. Start imitates a program start
 * by building a ConfigService through its non-public constructor while that variable names a
 * test's own folder, then sets it back to TestSetup.AppData. Starting again on the same folder
 * shows which values were written and read back.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using TELDALIO.Client.Services;
using Xunit;

namespace TELDALIO.Client.Tests
{
    public class ConfigServiceTests
    {
        /// <summary>A ConfigService as a new start of the program makes it, in its own folder.</summary>
        private static ConfigService Start(string appData)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try
            {
                // nonPublic: true lets Activator use a constructor that is not public.
                return (ConfigService)Activator.CreateInstance(typeof(ConfigService), nonPublic: true)!;
            }
            finally
            {
                // Restored even if the constructor throws, because other tests, such as I18nTests,
                // read the config under TestSetup.AppData.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestSetup.AppData);
            }
        }

        private static JObject ReadFile(string appData) =>
            JObject.Parse(File.ReadAllText(Path.Combine(appData, "TELDALIO", "config.json")));

        [Fact]
        public void FirstRunFillsDefaultsAndKeepsTheDeviceId()
        {
            var appData = TestSetup.NewFolder();
            var config = Start(appData);

            Assert.False(string.IsNullOrEmpty(config.DeviceId));
            Assert.Contains(config.Language, Array.ConvertAll(I18n.SupportedLanguages, l => l.Code));
            Assert.Equal("system", config.DnsServer);
            Assert.Equal("global", config.ProxyMode);
            var file = ReadFile(appData);
            Assert.Equal(config.DeviceId, (string?)file["device_id"]);
            Assert.Equal(config.Language, (string?)file["language"]);

            // A second start on the same folder must give the same id, so the id is read back from
            // the file rather than made anew.
            Assert.Equal(config.DeviceId, Start(appData).DeviceId);
        }

        [Fact]
        public void SaveWritesChangedValuesForTheNextStart()
        {
            var appData = TestSetup.NewFolder();
            var config = Start(appData);
            config.Language = "fr";
            config.DnsServer = "quad9";
            config.LastNodeId = "201";
            config.ProxyMode = "smart";
            config.Save();

            // Two values are checked in the raw file under their snake_case keys and two through a
            // new start, covering both writing and loading.
            var file = ReadFile(appData);
            Assert.Equal("quad9", (string?)file["dns_server"]);
            Assert.Equal("201", (string?)file["last_node_id"]);
            var next = Start(appData);
            Assert.Equal("fr", next.Language);
            Assert.Equal("smart", next.ProxyMode);
        }

        [Fact]
        public void ForceGlobalOverridesTheChosenMode()
        {
            var config = Start(TestSetup.NewFolder());
            config.ProxyMode = "smart";
            Assert.Equal("smart", config.EffectiveProxyMode);

            // The switch changes only EffectiveProxyMode; ProxyMode keeps the chosen "smart".
            config.SmartModeForceGlobal = true;
            Assert.Equal("global", config.EffectiveProxyMode);
            Assert.Equal("smart", config.ProxyMode);
        }

        [Fact]
        public void DamagedFileFallsBackToDefaults()
        {
            var appData = TestSetup.NewFolder();
            Directory.CreateDirectory(Path.Combine(appData, "TELDALIO"));
            // Invalid JSON must not make the constructor throw; the start yields a fresh device id
            // and the default mode.
            File.WriteAllText(Path.Combine(appData, "TELDALIO", "config.json"), "{ not json");

            var config = Start(appData);
            Assert.False(string.IsNullOrEmpty(config.DeviceId));
            Assert.Equal("global", config.ProxyMode);
        }
    }
}
