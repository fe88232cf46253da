/*
 * Shows the server regions as expandable blocks of nodes, with measured connect times drawn as
 * signal bars and colored badges, and a smart-recommend card for the fastest node. SetRegions is
 * the entry point: it stores the regions, rebuilds the list through RenderRegionList, queues a
 * refresh of the card texts, and starts one automatic speed test while no latencies have been
 * recorded. RunSpeedTestAsync opens a TCP connection to every node in parallel, writes each result
 * into _latencies, and then rebuilds the list again. Each rebuild reads _regions, _latencies and
 * _expandedRegions from scratch and picks a new recommended node. Choices leave the view only
 * through the OnNodeSelected and OnClose events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TELDALIO.Client.Models;

namespace TELDALIO.Client.Views
{
    public partial class NodeListView : UserControl
    {
        /// <summary>
        /// Raised with the clicked node, from either a node row or the recommend card.
        /// </summary>
        public event Action<Node>? OnNodeSelected;
        public event Action? OnClose;

        /// <summary>
        /// Replaced whole by SetRegions, which turns a null input into an empty list, so this is
        /// never null.
        /// </summary>
        private List<NodeRegion> _regions = new();
        /// <summary>
        /// Maps node id to the last connect time in milliseconds, with 9999 marking a timeout or
        /// failure. It is kept across renders and across SetRegions calls, which is why the
        /// automatic test runs only while it is empty.
        /// </summary>
        private Dictionary<long, int> _latencies = new();
        /// <summary>
        /// Ids of regions whose node rows are shown. The set outlives each rebuild, so a speed test
        /// does not collapse regions the user opened.
        /// </summary>
        private HashSet<string> _expandedRegions = new();
        /// <summary>
        /// Reassigned by FindBestNode on every RenderRegionList call.
        /// </summary>
        private Node? _recommendedNode;
        /// <summary>
        /// Stops speed tests from overlapping. It is set and cleared only inside RunSpeedTestAsync.
        /// </summary>
        private bool _isTesting;

        public NodeListView()
        {
            InitializeComponent();
            // The texts are filled in on Loaded because several of them live in named parts of
            // control templates, which FindName can only reach once a template has been applied.
            Loaded += (s, e) => UpdateTexts();
        }

        /// <summary>
        /// Reads every label again through Services.I18n.T, including the speed-test button and the
        /// recommend card.
        /// </summary>
        public void UpdateTexts()
        {
            TitleText.Text = Services.I18n.T("select_node");
            ExcellentText.Text = Services.I18n.T("excellent");
            GoodText.Text = Services.I18n.T("good");
            FairText.Text = Services.I18n.T("fair");
            TimeoutText.Text = Services.I18n.T("timeout");
            UpdateSpeedTestButtonText();
            UpdateRecommendCardTexts();
        }

        private void UpdateSpeedTestButtonText()
        {
            // While a test runs the label is skipped, so it keeps the testing text set by
            // StartSpeedTestAnimation.
            if (!_isTesting)
            {
                // FindName looks inside the button's template. A missing template or part yields
                // null, and then nothing changes.
                var textBlock = SpeedTestButton.Template?.FindName("SpeedTestText", SpeedTestButton) as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Text = Services.I18n.T("test_speed");
                }
            }
        }

        /// <summary>
        /// The card label is always set. The node name, region name and flag are filled in only
        /// once a recommended node exists.
        /// </summary>
        private void UpdateRecommendCardTexts()
        {
            var smartText = RecommendCard.Template?.FindName("SmartRecommendText", RecommendCard) as TextBlock;
            if (smartText != null)
            {
                smartText.Text = Services.I18n.T("smart_recommend");
            }

            // Update node info if available
            if (_recommendedNode != null)
            {
                var nameText = RecommendCard.Template?.FindName("RecommendName", RecommendCard) as TextBlock;
                if (nameText != null)
                {
                    nameText.Text = _recommendedNode.Name;
                }

                var regionText = RecommendCard.Template?.FindName("RecommendRegion", RecommendCard) as TextBlock;
                if (regionText != null)
                {
                    // Finds the region by matching the node id against each region's nodes. The
                    // first match wins, and the text is empty when no region matches.
                    var region = _regions.FirstOrDefault(r => r.Nodes?.Any(n => n.Id == _recommendedNode.Id) == true);
                    regionText.Text = region?.DisplayName ?? "";
                }

                var flagContent = RecommendCard.Template?.FindName("RecommendFlag", RecommendCard) as ContentControl;
                if (flagContent != null)
                {
                    var region = _regions.FirstOrDefault(r => r.Nodes?.Any(n => n.Id == _recommendedNode.Id) == true);
                    // If no region is found, the empty code makes CreateFlagImage show its globe
                    // fallback.
                    var countryCode = region != null ? GetFlagCode(region) : "";
                    flagContent.Content = CreateFlagImage(countryCode);
                }
            }
        }

        public void SetRegions(List<NodeRegion> regions)
        {
            _regions = regions ?? new List<NodeRegion>();
            RenderRegionList();
            
            // Queued at Loaded priority so it runs after pending layout, when the card's template
            // parts can be found.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                UpdateRecommendCardTexts();
            });
            
            // Auto speed test on display (delay 500ms to ensure rendering completes)
            if (_regions.Count > 0 && _latencies.Count == 0)
            {
                // The task is discarded on purpose. A speed test that the user starts during the
                // delay makes this call return at the _isTesting check.
                _ = AutoSpeedTestAsync();
            }
        }
        
        private async Task AutoSpeedTestAsync()
        {
            await Task.Delay(500);
            await RunSpeedTestAsync();
        }

        /// <summary>
        /// Clears every row and rebuilds it. This runs after SetRegions, after each region toggle
        /// and after each speed test.
        /// </summary>
        private void RenderRegionList()
        {
            RegionList.Children.Clear();

            // Find best node
            _recommendedNode = FindBestNode();
            // Before any test every node sorts at int.MaxValue, so the first node that is not
            // overloaded, in region order, becomes the recommendation.
            if (_recommendedNode != null)
            {
                RecommendCard.Visibility = Visibility.Visible;
                UpdateRecommendCard();
            }

            // Render each region
            foreach (var region in _regions)
            {
                var regionPanel = CreateRegionPanel(region);
                RegionList.Children.Add(regionPanel);
            }
        }

        /// <summary>
        /// Builds one region block: a header button with flag, name, node count, best latency and
        /// an arrow, followed by node rows only when the region is expanded.
        /// </summary>
        private StackPanel CreateRegionPanel(NodeRegion region)
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Region header button
            var headerButton = new Button
            {
                Style = (Style)FindResource("NodeListItem"),
                Tag = region.Id
            };

            // The four columns hold the flag (auto width), the name (fills the remaining width),
            // the latency (auto) and the arrow (auto).
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Flag (use local image asset)
            var flagElement = CreateFlagImage(GetFlagCode(region));
            Grid.SetColumn(flagElement, 0);

            // Name
            var namePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 0, 0, 0)
            };
            namePanel.Children.Add(new TextBlock
            {
                Text = region.DisplayName,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            // The count shows as 0 when the region has no node list.
            namePanel.Children.Add(new TextBlock
            {
                Text = $" ({(region.Nodes?.Count ?? 0)})",
                Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
                FontSize = 12
            });
            Grid.SetColumn(namePanel, 1);

            // Latency
            var bestLatency = (region.Nodes ?? new List<Node>())
                .Where(n => _latencies.ContainsKey(n.Id))
                .Select(n => _latencies[n.Id])
                .DefaultIfEmpty(int.MaxValue)
                .Min();

            var latencyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // bestLatency is the smallest measured value among the region's nodes.
            // DefaultIfEmpty(int.MaxValue) makes an untested region skip both bars and badge.
            // Example: nodes at 80 and 9999 give 80, shown as four green bars; nodes that all
            // timed out give 9999, shown as zero lit bars and a grey timeout badge.
            if (bestLatency < int.MaxValue)
            {
                latencyPanel.Children.Add(CreateSignalBars(bestLatency));
                latencyPanel.Children.Add(CreateLatencyBadge(bestLatency));
            }
            Grid.SetColumn(latencyPanel, 2);

            // Arrow
            var isExpanded = _expandedRegions.Contains(region.Id);
            // The arrow glyph reflects the expanded state read just above.
            var arrow = new TextBlock
            {
                Text = isExpanded ? "⌄" : "›",
                Foreground = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
                FontSize = 14,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(arrow, 3);

            grid.Children.Add(flagElement);
            grid.Children.Add(namePanel);
            grid.Children.Add(latencyPanel);
            grid.Children.Add(arrow);

            headerButton.Content = grid;
            // A click toggles the region by id, which triggers a full rebuild.
            headerButton.Click += (s, e) => ToggleRegion(region.Id);

            panel.Children.Add(headerButton);

            // Nodes
            if (isExpanded && region.Nodes != null)
            {
                // Each node gets its own indented button under the header.
                foreach (var node in region.Nodes)
                {
                    var nodeButton = CreateNodeButton(node);
                    panel.Children.Add(nodeButton);
                }
            }

            return panel;
        }

        /// <summary>
        /// Builds a node row holding the name and, once measured, its bars and badge. The Tag holds
        /// the node itself.
        /// </summary>
        private Button CreateNodeButton(Node node)
        {
            var button = new Button
            {
                Style = (Style)FindResource("NodeListItem"),
                Margin = new Thickness(16, 4, 0, 0),
                Tag = node
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameText = new TextBlock
            {
                Text = node.Name,
                Foreground = Brushes.White,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 0);

            var latencyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Nodes that have not been measured show no latency at all.
            if (_latencies.ContainsKey(node.Id))
            {
                var latency = _latencies[node.Id];
                latencyPanel.Children.Add(CreateSignalBars(latency));
                latencyPanel.Children.Add(CreateLatencyBadge(latency));
            }
            Grid.SetColumn(latencyPanel, 1);

            grid.Children.Add(nameText);
            grid.Children.Add(latencyPanel);
            button.Content = grid;

            // Selection only raises the event; the view itself stays open.
            button.Click += (s, e) => OnNodeSelected?.Invoke(node);

            return button;
        }

        /// <summary>
        /// Flips the region's membership in the set and rebuilds the list. Stored latencies are
        /// reused, so no new test runs.
        /// </summary>
        private void ToggleRegion(string regionId)
        {
            if (_expandedRegions.Contains(regionId))
                _expandedRegions.Remove(regionId);
            else
                _expandedRegions.Add(regionId);
            
            RenderRegionList();
        }

        private StackPanel CreateSignalBars(int latency)
        {
            // The thresholds are: under 50 gives 5 bars, under 100 gives 4, under 150 gives 3,
            // under 250 gives 2, under 9999 gives 1, otherwise 0. For example, 120 ms lights 3
            // bars.
            int barCount = latency < 50 ? 5 :
                         latency < 100 ? 4 :
                         latency < 150 ? 3 :
                         latency < 250 ? 2 :
                         latency < 9999 ? 1 : 0;

            var color = GetLatencyColor(latency);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 16
            };

            // Five bars are always drawn, with heights 4, 7, 10, 13 and 16 from 4 + i*3, filling
            // the 16-pixel panel. Bars beyond barCount are a faint white.
            for (int i = 0; i < 5; i++)
            {
                var bar = new Rectangle
                {
                    Width = 3,
                    Height = 4 + i * 3,
                    RadiusX = 1,
                    RadiusY = 1,
                    Fill = i < barCount ? new SolidColorBrush(color) : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                    Margin = new Thickness(1, 0, 1, 0),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                panel.Children.Add(bar);
            }

            return panel;
        }

        private Border CreateLatencyBadge(int latency)
        {
            var color = GetLatencyColor(latency);
            // The background uses the latency color at alpha 38 and the text uses the full color,
            // so the tint and the text match.
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 3, 7, 3),
                Margin = new Thickness(8, 0, 0, 0)
            };

            badge.Child = new TextBlock
            {
                Text = FormatLatency(latency),
                Foreground = new SolidColorBrush(color),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };

            return badge;
        }

        private Color GetLatencyColor(int ms)
        {
            // There are three color bands, split at 100, 200 and 9999, plus grey for 9999 and
            // above. These split points differ from the bar thresholds: 120 ms gets three bars and
            // the second color.
            return ms < 100 ? Color.FromRgb(0, 184, 148) :
                   ms < 200 ? Color.FromRgb(253, 203, 110) :
                   ms < 9999 ? Color.FromRgb(225, 112, 85) :
                   Color.FromArgb(255, 180, 180, 180);
        }

        /// <summary>
        /// Values of 9999 or more show a fixed timeout label that does not go through I18n; other
        /// values show as, for example, "87ms".
        /// </summary>
        private static string FormatLatency(int ms) => ms >= 9999 ? "超时" : $"{ms}ms";

        /// <summary>
        /// Orders every node that is not overloaded, across all regions, by latency. Timeouts and
        /// unmeasured nodes sort as int.MaxValue, and OrderBy keeps ties in region-then-node order.
        /// The result is null only when no node is left after the overload filter.
        /// </summary>
        private Node? FindBestNode()
        {
            var nodes = _regions.Where(r => r.Nodes != null)
                                 .SelectMany(r => r.Nodes!)
                                 .Where(n => !n.IsOverloaded)
                                 .OrderBy(n => _latencies.TryGetValue(n.Id, out var lat) && lat < 9999 ? lat : int.MaxValue);

            return nodes.FirstOrDefault();
        }

        private void UpdateRecommendCard()
        {
            UpdateRecommendCardTexts();
        }

        private async void OnTestSpeedClick(object sender, RoutedEventArgs e)
        {
            // RunSpeedTestAsync checks the same flag again, so this guard only avoids an extra
            // call.
            if (_isTesting)
                return;

            await RunSpeedTestAsync();
        }

        /// <summary>
        /// Tests every node at the same time, waits for all of them, and then rebuilds once, so
        /// bars and the recommendation update together.
        /// </summary>
        private async Task RunSpeedTestAsync()
        {
            if (_isTesting)
                return;

            // The flag is set before the first await, so a second call made on the same thread
            // sees it and returns.
            _isTesting = true;
            try
            {
                StartSpeedTestAnimation();

                var testTasks = new List<Task>();
                foreach (var region in _regions)
                {
                    if (region.Nodes != null)
                    {
                        foreach (var node in region.Nodes)
                        {
                            testTasks.Add(TestNodeLatencyAsync(node));
                        }
                    }
                }

                // The finally block re-enables the button even if a test task or the rebuild
                // throws.
                await Task.WhenAll(testTasks);
                RenderRegionList();
            }
            finally
            {
                _isTesting = false;
                StopSpeedTestAnimation();
            }
        }

        /// <summary>
        /// Times the span from just before ConnectAsync until the connect task finishes, capped at
        /// 3 seconds. Each outcome overwrites the node's earlier entry.
        /// </summary>
        private async Task TestNodeLatencyAsync(Node node)
        {
            try
            {
                var start = DateTime.Now;
                using var tcpClient = new TcpClient();
                var connectTask = tcpClient.ConnectAsync(node.Server, node.Port);
                // If the 3-second delay finishes first, the node is recorded as 9999.
                if (await Task.WhenAny(connectTask, Task.Delay(3000)) == connectTask)
                {
                    var latency = (int)(DateTime.Now - start).TotalMilliseconds;
                    lock (_latencies)
                    {
                        _latencies[node.Id] = latency;
                    }
                }
                else
                {
                    lock (_latencies)
                    {
                        _latencies[node.Id] = 9999;
                    }
                }
            }
            catch
            {
                // Any exception thrown while connecting, such as one from a host that cannot be
                // resolved, is also stored as 9999.
                lock (_latencies)
                {
                    _latencies[node.Id] = 9999;
                }
            }
        }

        private void StartSpeedTestAnimation()
        {
            if (SpeedTestButton == null)
                return;

            // Dispatcher.Invoke runs the update on the UI thread and waits for it. The button
            // stays disabled and dimmed until StopSpeedTestAnimation runs.
            Dispatcher.Invoke(() =>
            {
                SpeedTestButton.IsEnabled = false;
                SpeedTestButton.Opacity = 0.7;

                var textBlock = SpeedTestButton.Template?.FindName("SpeedTestText", SpeedTestButton) as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Text = Services.I18n.T("testing");
                }

                var iconBlock = SpeedTestButton.Template?.FindName("SpeedTestIcon", SpeedTestButton) as TextBlock;
                if (iconBlock != null)
                {
                    iconBlock.Text = "⏳";
                }
            });
        }

        private void StopSpeedTestAnimation()
        {
            if (SpeedTestButton == null)
                return;

            // Undoes StartSpeedTestAnimation: it re-enables the button and restores the idle label
            // and icon.
            Dispatcher.Invoke(() =>
            {
                SpeedTestButton.IsEnabled = true;
                SpeedTestButton.Opacity = 1.0;

                var textBlock = SpeedTestButton.Template?.FindName("SpeedTestText", SpeedTestButton) as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Text = Services.I18n.T("test_speed");
                }

                var iconBlock = SpeedTestButton.Template?.FindName("SpeedTestIcon", SpeedTestButton) as TextBlock;
                if (iconBlock != null)
                {
                    iconBlock.Text = "📶";
                }
            });
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            OnClose?.Invoke();
        }

        private void OnRecommendClick(object sender, RoutedEventArgs e)
        {
            if (_recommendedNode != null)
            {
                OnNodeSelected?.Invoke(_recommendedNode);
            }
        }

        private FrameworkElement CreateFlagImage(string countryCode)
        {
            // Only two-letter codes look for an image. Anything else gets the globe placeholder.
            if (string.IsNullOrEmpty(countryCode) || countryCode.Length != 2)
            {
                return CreateFallbackFlag("🌍");
            }

            var upperCode = countryCode.ToUpper();
            try
            {
                // The uppercased code selects flags/XX.png under the application base directory.
                var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flags", $"{upperCode}.png");
                if (File.Exists(filePath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not kept open
                    // afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();

                    return new System.Windows.Controls.Image
                    {
                        Source = bitmap,
                        Width = 28,
                        Height = 21,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                }
            }
            catch
            {
            }

            // A missing file or a load error falls back to a badge showing the code as text.
            return CreateFallbackFlag(upperCode);
        }

        /// <summary>
        /// Text of at most two UTF-16 characters gets font size 10, and longer text gets 14. The
        /// globe emoji is a surrogate pair of length 2, so it also gets 10.
        /// </summary>
        private FrameworkElement CreateFallbackFlag(string text)
        {
            return new Border
            {
                Width = 28,
                Height = 21,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                CornerRadius = new CornerRadius(4),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontSize = text.Length <= 2 ? 10 : 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// A CityCode of HK, MO or TW, compared in upper case, wins over CountryCode. For example,
        /// "hk" returns "HK", while any other city falls back to CountryCode, or to empty when that
        /// is null.
        /// </summary>
        private string GetFlagCode(NodeRegion region)
        {
            if (region == null)
                return "";

            // The set is built again on every call.
            var specialRegions = new HashSet<string> { "HK", "MO", "TW" };

            var cityCode = region.CityCode?.ToUpper();
            if (!string.IsNullOrEmpty(cityCode) && specialRegions.Contains(cityCode))
            {
                return cityCode;
            }

            return region.CountryCode ?? "";
        }
    }
}
