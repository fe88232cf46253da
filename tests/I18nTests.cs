/*
 * Checks I18n.T, SetLanguage and GetLanguageName, which take the current language from
 * ConfigService.Instance. That instance is shared by all tests, so each test sets Language before
 * it translates, and the event test puts it back to "en" when done.
 */
using System.Collections.Generic;
using System.Reflection;
using TELDALIO.Client.Services;
using Xunit;

namespace TELDALIO.Client.Tests
{
    public class I18nTests
    {
        [Fact]
        public void TranslatesIntoTheSavedLanguageWithFallbacks()
        {
            ConfigService.Instance.Language = "fr";
            Assert.Equal("Paramètres", I18n.T("settings"));
            // A key that no table holds comes back unchanged.
            Assert.Equal("no_such_key", I18n.T("no_such_key"));

            // Every table is complete today: a key only the English table has shows the fallback.
            var tables = (Dictionary<string, Dictionary<string, string>>)typeof(I18n)
                .GetField("Translations", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            tables["en"]["only_in_english"] = "English text";
            try
            {
                Assert.Equal("English text", I18n.T("only_in_english"));
            }
            finally
            {
                tables["en"].Remove("only_in_english");
            }

            ConfigService.Instance.Language = "de";
            // Under "de" the English text is expected.
            Assert.Equal("Settings", I18n.T("settings"));
        }

        [Fact]
        public void SetLanguageSavesAndNotifiesOnlyOnChange()
        {
            ConfigService.Instance.Language = "en";
            var raised = 0;
            // A named local function, so the same delegate can be unsubscribed in finally.
            void Count() => raised++;
            I18n.OnLanguageChanged += Count;
            try
            {
                I18n.SetLanguage("zh-Hans");
                Assert.Equal(1, raised);
                Assert.Equal("设置", I18n.T("settings"));
                // SetLanguage saves through ConfigService.Instance, whose file lies under
                // TestSetup.AppData.
                Assert.Contains("\"zh-Hans\"", System.IO.File.ReadAllText(
                    System.IO.Path.Combine(TestSetup.AppData, "TELDALIO", "config.json")));

                // Setting the language it already has raises no event, so the count stays 1.
                I18n.SetLanguage("zh-Hans");
                Assert.Equal(1, raised);
            }
            finally
            {
                I18n.OnLanguageChanged -= Count;
                ConfigService.Instance.Language = "en";
            }
        }

        [Fact]
        public void LanguageNamesComeFromTheSupportedList()
        {
            Assert.Equal("简体中文", I18n.GetLanguageName("zh-Hans"));
            // An unknown code gives the English name.
            Assert.Equal("English", I18n.GetLanguageName("xx"));
        }
    }
}
