/*
 * Shows a borderless about window whose texts come from I18n lookups. Its buttons open an external
 * website and a contact page through the shell's default handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            UpdateTexts();
        }

        private void UpdateTexts()
        {
            Title = I18n.T("about");
            AppNameText.Text = I18n.T("app_name");
            AppSloganText.Text = I18n.T("app_slogan");

            // ControlTemplate 中的文本通过名称查找并更新
            Loaded += (s, e) =>
            {
                if (WebsiteButton.Template?.FindName("WebsiteText", WebsiteButton) is TextBlock websiteText)
                    websiteText.Text = I18n.T("visit_website");
                if (ContactButton.Template?.FindName("ContactText", ContactButton) is TextBlock contactText)
                    contactText.Text = I18n.T("contact_us");
            };
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down; it lets the borderless window be moved by
            // dragging.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

        private void OnWebsiteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the default browser. Any failure to launch
                // is swallowed, so the dialog stays open.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.vpn-vendor.example",
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void OnContactClick(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://t.me/vendor_support",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }
}
