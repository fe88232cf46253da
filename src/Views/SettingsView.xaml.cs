/*
 * Settings panel that shows the current proxy mode, language and DNS choice, and lets the user
 * change each one through a modal dialog owned by the host window. Each accepted change is written
 * to ConfigService, saved, and redrawn through LoadSettings. UpdateTexts relocalizes the static
 * labels and ends by calling LoadSettings, so the value texts follow the language too. The host
 * listens to OnClose and OnProxyModeChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views
{
    public partial class SettingsView : UserControl
    {
        public event Action OnClose;
        public event Action OnProxyModeChanged;

        public SettingsView()
        {
            InitializeComponent();
            UpdateTexts();
        }

        /// <summary>
        /// An unknown or null DnsServer value is shown as the system default label.
        /// </summary>
        private void LoadSettings()
        {
            var config = ConfigService.Instance;

            // 代理模式
            var effectiveMode = config.EffectiveProxyMode;
            // Reads EffectiveProxyMode rather than ProxyMode, and any value other than "smart" is
            // labeled as global.
            ProxyModeValue.Text = effectiveMode == "smart"
                ? I18n.T("proxy_mode_smart_short")
                : I18n.T("proxy_mode_global_short");

            // 语言
            LanguageValue.Text = I18n.GetLanguageName(config.Language);

            // DNS
            DnsValue.Text = config.DnsServer switch
            {
                "system" => I18n.T("dns_system_default"),
                "google" => "Google (8.8.8.8)",
                "cloudflare" => "Cloudflare (1.1.1.1)",
                "alibaba" => I18n.T("dns_alibaba") + " (223.5.5.5)",
                "quad9" => "Quad9 (9.9.9.9)",
                _ => I18n.T("dns_system_default")
            };
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            OnClose?.Invoke();
        }

        private void OnLanguageClick(object sender, RoutedEventArgs e)
        {
            var dialog = new LanguageDialog();
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                // The language is applied first, so that the labels redrawn next come out in the
                // new language.
                I18n.SetLanguage(dialog.SelectedLanguage);
                LoadSettings();
                UpdateTexts();
            }
        }

        public void UpdateTexts()
        {
            TitleText.Text = I18n.T("settings");
            BasicSettingsLabel.Text = I18n.T("basic_settings");
            ProxyModeLabel.Text = I18n.T("proxy_mode");
            LanguageLabel.Text = I18n.T("language");
            DnsLabel.Text = I18n.T("dns");
            AboutLabel.Text = I18n.T("about");
            InternetFreedomText.Text = I18n.T("internet_freedom");
            LoadSettings();
        }

        /// <summary>打开代理模式选择对话框</summary>
        private void OnProxyModeClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ProxyModeDialog();
            dialog.Owner = Window.GetWindow(this);
            // Continues only when a card was clicked, not when the dialog was closed.
            if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedMode))
            {
                var config = ConfigService.Instance;
                // Checked again here, so a forced global mode is never overwritten even if a mode
                // was returned.
                if (config.SmartModeForceGlobal) return;

                // An unchanged mode returns early, so OnProxyModeChanged fires only on a real
                // change and only after the mode is saved.
                if (config.ProxyMode == dialog.SelectedMode) return;

                config.ProxyMode = dialog.SelectedMode;
                config.Save();
                LoadSettings();
                OnProxyModeChanged?.Invoke();
            }
        }

        private void OnDnsClick(object sender, RoutedEventArgs e)
        {
            var dialog = new DnsDialog();
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                // The selection is saved even when it equals the current value.
                ConfigService.Instance.DnsServer = dialog.SelectedDns;
                ConfigService.Instance.Save();
                LoadSettings();
            }
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            var dialog = new AboutDialog();
            dialog.Owner = Window.GetWindow(this);
            // The result is ignored; the dialog is informational.
            dialog.ShowDialog();
        }
    }
}
