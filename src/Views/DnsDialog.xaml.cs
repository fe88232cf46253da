/*
 * Presents a fixed list of DNS choices as buttons built in code and marks the one matching the
 * stored ConfigService setting. It returns the clicked choice's Id through SelectedDns with
 * DialogResult true. The dialog never writes the setting itself; closing it sets DialogResult
 * false and leaves SelectedDns null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views
{
    public partial class DnsDialog : Window
    {
        public string? SelectedDns { get; private set; }

        /// <summary>
        /// Each entry pairs the Id with a translation key and server addresses. The Id is what gets
        /// compared with the configuration and returned, and only Primary appears in a label.
        /// </summary>
        private readonly (string Id, string I18nKey, string Primary, string Secondary)[] _dnsOptions = new[]
        {
            ("system", "dns_system_default", "local", "local"),
            ("google", "dns_google", "8.8.8.8", "8.8.4.4"),
            ("cloudflare", "dns_cloudflare", "1.1.1.1", "1.0.0.1"),
            ("alibaba", "dns_alibaba", "223.5.5.5", "223.6.6.6"),
            ("quad9", "dns_quad9", "9.9.9.9", "149.112.112.112"),
        };

        public DnsDialog()
        {
            InitializeComponent();
            HintText.Text = I18n.T("dns_hint");
            RenderDnsOptions();
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void RenderDnsOptions()
        {
            // A null setting counts as the system default, so that entry is marked when nothing is
            // stored.
            var currentDns = ConfigService.Instance.DnsServer ?? "system";

            foreach (var opt in _dnsOptions)
            {
                var isSelected = opt.Id == currentDns;

                var button = new Button
                {
                    Tag = opt.Id,
                    Margin = new Thickness(0, 4, 0, 4),
                    Cursor = Cursors.Hand
                };
                // Each button gets its own template because the background depends on whether it
                // is the selected entry.
                button.Template = CreateButtonTemplate(isSelected);

                var optionGrid = new Grid();
                optionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                optionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameTextBlock = new TextBlock
                {
                    Text = GetDnsDisplayName(opt.Id, opt.Primary),
                    Foreground = Brushes.White,
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameTextBlock, 0);

                if (isSelected)
                {
                    var checkTextBlock = new TextBlock
                    {
                        Text = "✓",
                        Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xB8, 0x94)),
                        FontSize = 16
                    };
                    Grid.SetColumn(checkTextBlock, 1);
                    optionGrid.Children.Add(checkTextBlock);
                }

                optionGrid.Children.Add(nameTextBlock);

                button.Content = optionGrid;
                // The lambda captures this iteration's opt, so each button reports its own Id.
                // Setting DialogResult works only for a window opened with ShowDialog, and it also
                // ends the modal loop.
                button.Click += (s, e) =>
                {
                    SelectedDns = opt.Id;
                    DialogResult = true;
                    Close();
                };

                DnsList.Children.Add(button);
            }
        }

        /// <summary>
        /// Only the system and Alibaba names are localised. The other providers show a fixed name
        /// with the primary address, and an unknown Id falls back to the Id itself.
        /// </summary>
        private string GetDnsDisplayName(string id, string primaryServer) => id switch
        {
            "system" => I18n.T("dns_system_default"),
            "google" => $"Google ({primaryServer})",
            "cloudflare" => $"Cloudflare ({primaryServer})",
            "alibaba" => $"{I18n.T("dns_alibaba")} ({primaryServer})",
            "quad9" => $"Quad9 ({primaryServer})",
            _ => id
        };

        /// <summary>
        /// Builds a minimal template: a rounded, padded Border whose ContentPresenter shows the
        /// grid set as Content, with no hover or pressed visuals.
        /// </summary>
        private ControlTemplate CreateButtonTemplate(bool isSelected)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, isSelected
                ? new SolidColorBrush(Color.FromArgb(30, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.PaddingProperty, new Thickness(16, 14, 16, 14));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            border.AppendChild(presenter);

            template.VisualTree = border;
            return template;
        }
    }
}
