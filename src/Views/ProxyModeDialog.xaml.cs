/*
 * Modal window that lets the user pick a proxy mode from option cards. RenderOptions reads the
 * configured mode and the force-global flag from ConfigService, and builds one card per _modes
 * entry through BuildModeCard. Clicking an enabled card stores its id in SelectedMode, sets
 * DialogResult to true and closes the window; the close button sets DialogResult to false. When
 * force-global is on, global is shown as selected and no card gets a click handler, so the close
 * button is the only way out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views
{
    public partial class ProxyModeDialog : Window
    {
        /// <summary>
        /// Stays null until a card is clicked, and is set only together with DialogResult true.
        /// </summary>
        public string SelectedMode { get; private set; }

        /// <summary>
        /// Entries are rendered in array order. Each id is compared with the configured mode and
        /// returned through SelectedMode.
        /// </summary>
        private readonly (string id, string titleKey, string descKey, string icon)[] _modes = new[]
        {
            ("smart", "proxy_mode_smart", "proxy_mode_smart_desc", "⚡"),
            ("global", "proxy_mode_global", "proxy_mode_global_desc", "🌐")
        };

        public ProxyModeDialog()
        {
            InitializeComponent();
            TitleText.Text = I18n.T("proxy_mode");
            HintText.Text = I18n.T("proxy_mode_hint");
            ReconnectHintText.Text = I18n.T("proxy_mode_switch_reconnect_hint");
            RenderOptions();
        }

        private void OnDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so it is called only while the
            // button is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog then returns false, and callers ignore SelectedMode.
            DialogResult = false;
            Close();
        }

        private void RenderOptions()
        {
            var config = Services.ConfigService.Instance;
            var forceGlobal = config.SmartModeForceGlobal;
            // For example, when the mode is not forced and ProxyMode is null, "smart" is treated
            // as current and its card is highlighted. When force-global is on, "global" is current
            // whatever ProxyMode holds.
            var currentMode = forceGlobal ? "global" : (config.ProxyMode ?? "smart");

            foreach (var mode in _modes)
            {
                var isSelected = mode.id == currentMode;
                // Force-global disables every card, the global card included.
                var disabled = forceGlobal;
                var card = BuildModeCard(mode.id, mode.icon, I18n.T(mode.titleKey), I18n.T(mode.descKey), isSelected, disabled);
                if (!disabled)
                {
                    // The foreach variable is scoped to each iteration, so each handler reports
                    // its own card's id.
                    card.MouseLeftButtonUp += (s, e) =>
                    {
                        SelectedMode = mode.id;
                        // Setting DialogResult requires the window to have been opened with
                        // ShowDialog. The value becomes ShowDialog's return.
                        DialogResult = true;
                        Close();
                    };
                }
                ModeList.Children.Add(card);
            }
        }

        private Border BuildModeCard(string id, string icon, string title, string description, bool isSelected, bool disabled)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = disabled ? Cursors.Arrow : Cursors.Hand
            };

            // There are three looks. A disabled, unselected card is the faintest; a selected card
            // is cyan with a border, even when disabled; any other card is a light tint.
            if (disabled && !isSelected)
                card.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));
            else if (isSelected)
            {
                card.Background = new SolidColorBrush(Color.FromArgb(48, 0, 217, 255));
                card.BorderBrush = new SolidColorBrush(Color.FromArgb(140, 0, 217, 255));
                card.BorderThickness = new Thickness(1);
            }
            else
                card.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));

            var grid = new Grid();
            // The columns are icon, text and check mark. The star column takes the remaining
            // width, and the last Auto column collapses when no check mark is added.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBorder = new Border
            {
                Width = 36, Height = 36,
                CornerRadius = new CornerRadius(8),
                Background = isSelected
                    ? new SolidColorBrush(Color.FromArgb(80, 0, 217, 255))
                    : new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = icon,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            };
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            var textStack = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = disabled
                    ? new SolidColorBrush(Color.FromArgb(100, 255, 255, 255))
                    : Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            textStack.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = new SolidColorBrush(
                    Color.FromArgb(disabled ? (byte)80 : (byte)160, 255, 255, 255)),
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // Only the selected card gets the check mark, in the third column.
            if (isSelected)
            {
                var check = new TextBlock
                {
                    Text = "✓",
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 217, 255)),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }

            card.Child = grid;
            return card;
        }
    }
}
