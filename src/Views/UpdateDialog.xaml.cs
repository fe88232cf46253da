/*
 * Update prompt showing the new version and a message, with a localized default text when the
 * message is empty. The update button opens the download address in the default handler, and only
 * when that address is an absolute http or https URI. The application then shuts down whether or
 * not the address opened.
 */
using System;
using System.Diagnostics;
using System.Windows;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views
{
    public partial class UpdateDialog : Window
    {
        private readonly string _downloadUrl;

        public UpdateDialog(string version, string message, string downloadUrl)
        {
            InitializeComponent();

            _downloadUrl = downloadUrl;

            TitleText.Text = I18n.T("new_version_found") + " " + version;

            if (!string.IsNullOrEmpty(message))
            {
                MessageText.Text = message;
            }
            else
            {
                MessageText.Text = I18n.T("update_message_default");
            }

            UpdateButton.Content = I18n.T("update_now");
        }

        private void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            // Empty, relative or non-http(s) addresses are not opened at all, so nothing else can
            // be launched through the shell.
            if (!string.IsNullOrEmpty(_downloadUrl)
                && Uri.TryCreate(_downloadUrl, UriKind.Absolute, out var downloadUri)
                && (downloadUri.Scheme == Uri.UriSchemeHttps || downloadUri.Scheme == Uri.UriSchemeHttp))
            {
                try
                {
                    // UseShellExecute must be true for a URI to open in the default handler; with
                    // false, the URI would be treated as an executable path.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = downloadUri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
                catch { }
            }

            // Runs in every case, including an invalid address or a launch failure swallowed by
            // the empty catch.
            Application.Current.Shutdown();
        }
    }
}
