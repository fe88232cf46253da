/*
 * Runs the main window of a tray-resident VPN client. It loads node regions from the API, restores
 * or picks a node, and drives the local VPN service through VpnClient by handing it a sing-box
 * JSON config built for the chosen node. The single _state field, changed through SetState,
 * decides which button actions run and what the status area shows. Connecting, switching nodes and
 * changing proxy mode all rebuild the config and call ConnectAsync. Startup order matters: the CDN
 * address is fetched first, then the update check runs (it can shut the app down), then the node
 * is restored, while device reporting, the remote switch and ads run in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using H.NotifyIcon;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using TELDALIO.Client.Models;
using TELDALIO.Client.Services;

namespace TELDALIO.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared API client for CDN discovery, node config, ads, updates and device reports.
    /// FetchCdnUrlAsync is awaited before the config call both at startup and on every list
    /// refresh.
    /// </summary>
    private readonly ApiService _apiService;
    /// <summary>
    /// Channel to the VPN service. ConnectAsync takes the complete sing-box JSON text and returns a
    /// result whose Success and Message drive the retry and error logic below.
    /// </summary>
    private readonly VpnClient _vpnClient;
    /// <summary>
    /// Settings singleton. Node choice and the remote smart-mode switch are written to it and saved
    /// immediately, and GenerateSingboxConfig reads the proxy mode and DNS choice from it each time
    /// it runs.
    /// </summary>
    private readonly ConfigService _config;
    
    /// <summary>
    /// Current connection phase. Click handlers read it to ignore input while Connecting or
    /// Disconnecting. Change it only through SetState so the UI stays in step.
    /// </summary>
    private VpnState _state = VpnState.Disconnected;
    /// <summary>
    /// Stays null until a node is chosen. The connect paths dereference it with ! only after
    /// OnConnectClick has checked it or OnNodeSelected has set it.
    /// </summary>
    private Node? _selectedNode;
    /// <summary>
    /// Reset each time a connection succeeds. OnTimerTick subtracts it from the current time to
    /// show uptime.
    /// </summary>
    private DateTime _connectionStartTime;
    /// <summary>
    /// One-second uptime ticker. It is started on a successful connect, and stopped on disconnect,
    /// on a failed switch and when the window closes.
    /// </summary>
    private DispatcherTimer? _timer;
    
    // 广告相关
    private List<AdBanner> _banners = new();
    /// <summary>
    /// Banner most recently passed to ShowBanner. OnAdClick reads its target URL, so a click always
    /// follows what is on screen.
    /// </summary>
    private AdBanner? _currentBanner;
    /// <summary>
    /// Index into _banners of the shown banner. LoadAdsAsync resets it to 0, and the rotation tick
    /// advances it modulo the count.
    /// </summary>
    private int _currentBannerIndex = 0;
    /// <summary>
    /// Rotation timer. StartAdRotation stops the old instance before creating a new one, so
    /// repeated loads never leave two timers changing the banner.
    /// </summary>
    private DispatcherTimer? _adTimer;

    /// <summary>
    /// Only wiring happens here. Network work waits for the Loaded event so that every named
    /// control exists before InitializeAsync touches it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        
        _apiService = new ApiService();
        _vpnClient = new VpnClient();
        _config = ConfigService.Instance;
        
        // 订阅节点选择
        NodeListView.OnNodeSelected += OnNodeSelected;
        // Both child pages close by switching the visible page back to home. No window is closed.
        NodeListView.OnClose += () => ShowPage("home");
        SettingsView.OnClose += () => ShowPage("home");
        // The handler reconnects only when a connection is already up. Otherwise the new mode is
        // simply picked up at the next connect, because the config is rebuilt every time.
        SettingsView.OnProxyModeChanged += async () => await ApplyProxyModeChangeAsync();
        
        // 订阅语言变更
        I18n.OnLanguageChanged += OnLanguageChanged;
        
        // 初始化定时器
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The tick only formats text. The timer is not started until a connection is confirmed.
        _timer.Tick += OnTimerTick;
        
        // 设置文本
        UpdateUIText();
        
        // The lambda awaits InitializeAsync, which catches its own exceptions, so nothing escapes
        // this async event handler.
        Loaded += async (s, e) => await InitializeAsync();
    }
    
    /// <summary>
    /// Runs the refresh through Dispatcher.InvokeAsync so the controls are touched on the UI thread
    /// whichever thread raised the language event.
    /// </summary>
    private async void OnLanguageChanged()
    {
        // 切换语言后刷新 UI
        await Dispatcher.InvokeAsync(async () =>
        {
            // Local labels and child views are relabelled first. The network refresh runs last,
            // and it swallows its own errors, so the texts change even when the refresh is slow or
            // fails.
            UpdateUIText();
            // 刷新各个页面的文本
            SettingsView.UpdateTexts();
            NodeListView.UpdateTexts();
            // 主动刷新节点列表（含推荐节点标签）
            await RefreshNodeListAsync();
        });
    }
    
    /// <summary>
    /// Re-reads every localized string from I18n. It can be called any number of times and only
    /// writes text properties, so the constructor and language changes share it.
    /// </summary>
    private void UpdateUIText()
    {
        // 更新窗口标题和状态栏文本
        AppNameText.Text = I18n.T("app_name");
        // Text is looked up by key through I18n.T.
        CurrentNodeLabel.Text = I18n.T("current_node");
        
        // 初始化默认节点文本
        if (_selectedNode == null)
        {
            // When a node is already selected, the node label keeps the name set by OnNodeSelected
            // and is not overwritten with the prompt.
            NodeName.Text = I18n.T("click_to_select");
        }
        
        // 更新标题
        Title = I18n.T("app_name");
        
        // 更新托盘文本
        TrayIcon.ToolTipText = I18n.T("app_name");
        // The tray menu is found in the window resources and its items are addressed by position:
        // index 0 is relabelled as show, index 2 as exit, and index 1 is left alone. The Count >=
        // 3 guard keeps the indexing in range.
        var trayMenu = this.Resources["TrayMenu"] as System.Windows.Controls.ContextMenu;
        if (trayMenu != null && trayMenu.Items.Count >= 3)
        {
            if (trayMenu.Items[0] is System.Windows.Controls.MenuItem showItem)
                showItem.Header = I18n.T("show_window");
            if (trayMenu.Items[2] is System.Windows.Controls.MenuItem exitItem)
                exitItem.Header = I18n.T("exit");
        }
        
        // 更新连接状态文本
        StatusText.Text = _state switch
        {
            VpnState.Disconnected => I18n.T("disconnected"),
            VpnState.Connecting => I18n.T("connecting"),
            VpnState.Connected => I18n.T("connected"),
            VpnState.Disconnecting => I18n.T("disconnecting"),
            _ => I18n.T("disconnected")
        };
    }

    #region Title Bar
    
    /// <summary>
    /// DragMove is called only while the left button is down, because WPF throws if it is called
    /// without a pressed left button.
    /// </summary>
    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
    
    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }
    
    /// <summary>
    /// Hiding instead of closing keeps the window, its timers and the VPN running. Only the tray
    /// exit handler ends the process.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // 关闭按钮 = 最小化到托盘
        Hide();
    }
    
    private void OnTrayDoubleClick(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }
    
    private void OnTrayShow(object sender, RoutedEventArgs e)
    {
        ShowMainWindow();
    }
    
    /// <summary>
    /// The tray icon is disposed before Shutdown so the icon leaves the notification area together
    /// with the process.
    /// </summary>
    private void OnTrayExit(object sender, RoutedEventArgs e)
    {
        TrayIcon.Dispose();
        Application.Current.Shutdown();
    }
    
    /// <summary>
    /// Show alone would leave a minimized window minimized, so the state is reset to Normal and
    /// Activate brings the window to the front.
    /// </summary>
    private void ShowMainWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }
    #endregion

    #region Initialization
    
    /// <summary>
    /// Each step depends on the one before it. The CDN address must be known before any other API
    /// call, and an update dialog shuts the app down before nodes load. The outer catch only
    /// reports failures, so the window stays usable without nodes.
    /// </summary>
    private async Task InitializeAsync()
    {
        // A failure in any awaited step skips all later steps, including the ad load and the VPN
        // status check.
        try
        {
            // 0. 先获取CDN配置
            await _apiService.FetchCdnUrlAsync();
            
            // 1. 检查更新
            await CheckForUpdateAsync();
            
            // 2. 上报设备信息
            _ = _apiService.ReportDeviceAsync();
            
            // 3. 获取智能模式远程开关（fire-and-forget）
            _ = SyncRemoteSwitchAsync();
            
            // 3. 从配置页获取节点列表
            var config = await _apiService.GetConfigAsync();
            // Null or empty Regions leaves the node list unset and no node selected, so the node
            // label keeps its click-to-select prompt.
            if (config?.Regions != null && config.Regions.Count > 0)
            {
                NodeListView.SetRegions(config.Regions);
                
                // 4. 选择节点（优先使用上次选择的节点）
                bool nodeSelected = false;
                // LastNodeId is stored as a string. A missing or non-numeric value skips the
                // restore. For example, "42" restores the node whose Id is 42, whichever region
                // contains it.
                if (!string.IsNullOrEmpty(_config.LastNodeId) && 
                    long.TryParse(_config.LastNodeId, out long lastNodeId))
                {
                    // The nested search stops at the first match. The flag check after the inner
                    // loop breaks the outer loop as well.
                    foreach (var region in config.Regions)
                    {
                        foreach (var node in region.Nodes)
                        {
                            if (node.Id == lastNodeId)
                            {
                                // Calling OnNodeSelected here also re-saves LastNodeId and shows
                                // home. At this point _state is still Disconnected, so no node
                                // switch is triggered.
                                OnNodeSelected(node);
                                nodeSelected = true;
                                break;
                            }
                        }
                        if (nodeSelected) break;
                    }
                }
                
                // 如果没有上次节点或节点不可用，选择推荐节点
                if (!nodeSelected)
                {
                    // Falls back to the BestNode of the first region, in server order, that has
                    // one. If no region has one, nothing is selected.
                    foreach (var region in config.Regions)
                    {
                        var bestNode = region.BestNode;
                        if (bestNode != null)
                        {
                            OnNodeSelected(bestNode);
                            break;
                        }
                    }
                }
            }
            
            // 4. 获取广告配置（fire-and-forget）
            _ = LoadAdsAsync();
            
            // 5. 检查VPN状态
            try
            {
                // If the service already reports a live connection, the UI adopts the Connected
                // state. The real start time is unknown, so uptime counts from now.
                var status = await _vpnClient.GetStatusAsync();
                if (status.IsConnected)
                {
                    SetState(VpnState.Connected);
                    _connectionStartTime = DateTime.Now;
                    _timer.Start();
                }
            }
            catch { /* VPN 状态检查失败时静默处理 */ }
        }
        catch (Exception ex)
        {
            // Reported in the background so a reporting failure cannot throw out of the Loaded
            // handler.
            _ = CrashReportService.ReportExceptionAsync(ex, "InitializeAsync");
        }
    }

    /// <summary>
    /// The remote value overwrites the local SmartModeForceGlobal, and the file is saved only when
    /// the value differs. Any failure leaves the stored value unchanged.
    /// </summary>
    private async Task SyncRemoteSwitchAsync()
    {
        try
        {
            var appConfig = await _apiService.GetAppConfigAsync();
            if (appConfig == null) return;
            
            if (_config.SmartModeForceGlobal != appConfig.SmartModeForceGlobal)
            {
                _config.SmartModeForceGlobal = appConfig.SmartModeForceGlobal;
                _config.Save();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Rebuilds the config with the new mode and sends it to the running service.
    /// </summary>
    private async Task ApplyProxyModeChangeAsync()
    {
        // Does nothing when there is no live connection or no node.
        if (_state != VpnState.Connected || _selectedNode == null) return;
        try
        {
            // Entering Connecting makes OnConnectClick ignore clicks while the restart is in
            // progress.
            SetState(VpnState.Connecting);
            var config = GenerateSingboxConfig(_selectedNode);
            var result = await _vpnClient.ConnectAsync(config);
            
            if (result.Success)
            {
                SetState(VpnState.Connected);
            }
            else
            {
                // VPN restart after proxy mode change failed (silent failure, don't disrupt user)
                SetState(VpnState.Disconnected);
            }
        }
        catch (Exception)
        {
            // Any exception ends in Disconnected, the same as a failed result. No message is
            // shown.
            SetState(VpnState.Disconnected);
        }
    }

    /// <summary>
    /// Page names must match exactly. An unknown name collapses all three pages.
    /// </summary>
    private void ShowPage(string page)
    {
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        NodeListPage.Visibility = page == "nodelist" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        ShowPage("settings");
    }

    /// <summary>
    /// The list refresh and the ad reload run concurrently, and each catches its own errors, so
    /// WhenAll does not throw here.
    /// </summary>
    private async void OnNodeCardClick(object sender, RoutedEventArgs e)
    {
        ShowPage("nodelist");
        // 每次打开节点列表时刷新数据 + 刷新广告轮换
        await Task.WhenAll(
            RefreshNodeListAsync(),
            LoadAdsAsync()  // 重置广告轮换时钟
        );
    }

    /// <summary>
    /// When the CDN fetch fails or the config has no Regions, the list already shown stays as it
    /// is.
    /// </summary>
    private async Task RefreshNodeListAsync()
    {
        try
        {
            var cdnOk = await _apiService.FetchCdnUrlAsync();
            if (cdnOk)
            {
                var config = await _apiService.GetConfigAsync();
                if (config?.Regions != null)
                {
                    NodeListView.SetRegions(config.Regions);
                }
            }
        }
        catch { /* 刷新节点列表失败不影响主流程 */ }
    }

    /// <summary>
    /// 加载广告配置
    /// </summary>
    private async Task LoadAdsAsync()
    {
        try
        {
            // On success the banner list is replaced, sorted ascending by SortOrder, and the index
            // is reset, so rotation restarts from the first banner.
            var adsConfig = await _apiService.GetAdsAsync();
            if (adsConfig?.Banners != null && adsConfig.Banners.Count > 0)
            {
                _banners = adsConfig.Banners;
                // List.Sort is not stable, so banners with equal SortOrder may appear in either
                // order.
                _banners.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
                _currentBannerIndex = 0;
                
                // 显示第一个广告
                ShowBanner(_banners[0]);
                
                // 启动轮换定时器
                if (_banners.Count > 1)
                {
                    // With a single banner no rotation timer is started.
                    StartAdRotation(adsConfig.RotationInterval);
                }
            }
            else
            {
                // 没有广告或广告为空时隐藏广告区域
                AdBannerContainer.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // 获取广告配置失败（silent failure）
            // 出错时隐藏广告区域
            AdBannerContainer.Visibility = Visibility.Collapsed;
        }
    }
    
    /// <summary>
    /// 显示指定广告
    /// </summary>
    private async void ShowBanner(AdBanner banner)
    {
        // A null banner leaves the current display as it is.
        if (banner == null) return;
        
        // Set before the URL check, so a click always targets the banner most recently asked for.
        _currentBanner = banner;
        
        // A banner without media hides the whole ad area instead of showing an empty frame.
        var mediaUrl = banner.ActualMediaUrl;
        if (string.IsNullOrEmpty(mediaUrl))
        {
            AdBannerContainer.Visibility = Visibility.Collapsed;
            return;
        }
        
        // Video and image banners share one container. Each branch hides the other control before
        // showing its own.
        if (banner.IsVideo)
        {
            // 视频广告：使用WebView2 + HTML5
            try
            {
                AdImage.Visibility = Visibility.Collapsed;
                AdVideo.Visibility = Visibility.Visible;
                
                // WebView2 initialization is expensive, so it runs only the first time. Later
                // video banners reuse the same core.
                if (AdVideo.CoreWebView2 == null)
                {
                    await AdVideo.EnsureCoreWebView2Async(null, null);
                }
                
                // The inline page streams the URL with hls.js when the browser supports it, and
                // falls back to native HLS playback otherwise. The video autoplays muted and loops
                // to fill the banner.
                var html = 
                    $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        * {{ margin: 0; padding: 0; }}
        body {{ background: transparent; overflow: hidden; }}
        video {{ width: 100%; height: 100%; object-fit: cover; }}
    </style>
    <script src=""https://cdn.jsdelivr.net/npm/hls.js@1""></script>
</head>
<body>
    <video id=""video"" autoplay muted loop playsinline></video>
    <script>
        var video = document.getElementById('video');
        var videoSrc = '{mediaUrl}';
        if (Hls.isSupported()) {{
            var hls = new Hls();
            hls.loadSource(videoSrc);
            hls.attachMedia(video);
        }} else if (video.canPlayType('application/vnd.apple.mpegurl')) {{
            video.src = videoSrc;
        }}
    </script>
</body>
</html>";
                
                // The container is made visible only after navigation has been requested, so a
                // failure before this point leaves it hidden.
                AdVideo.NavigateToString(html);
                AdBannerContainer.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                AdBannerContainer.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            // 图片广告：使用WPF原生Image（硬件加速）
            try
            {
                AdVideo.Visibility = Visibility.Collapsed;
                AdImage.Visibility = Visibility.Visible;
                
                // OnLoad caching decodes the whole image when EndInit runs, so the bitmap does not
                // hold a stream open afterward.
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(mediaUrl, UriKind.Absolute);
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                AdImage.Source = bitmap;
                
                AdBannerContainer.Visibility = Visibility.Visible;
                
                // 延迟更新剪裁矩形（等待ActualWidth稳定后再剪裁）
                AdBannerContainer.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (AdClipRect != null)
                    {
                        AdClipRect.Rect = new Rect(0, 0, AdBannerContainer.ActualWidth, AdBannerContainer.ActualHeight);
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch
            {
                AdBannerContainer.Visibility = Visibility.Collapsed;
            }
        }
    }
    
    /// <summary>
    /// 启动广告轮换定时器
    /// </summary>
    private void StartAdRotation(int intervalSeconds)
    {
        // Stops the previous timer before replacing it.
        _adTimer?.Stop();
        _adTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(intervalSeconds)
        };
        // Each tick advances cyclically. For example, with 3 banners the index goes 0, 1, 2 and
        // then back to 0.
        _adTimer.Tick += (s, e) =>
        {
            // Guard against dividing by zero in the modulo below.
            if (_banners.Count == 0) return;
            
            _currentBannerIndex = (_currentBannerIndex + 1) % _banners.Count;
            ShowBanner(_banners[_currentBannerIndex]);
        };
        _adTimer.Start();
    }
    
    /// <summary>
    /// 广告点击事件
    /// </summary>
    private void OnAdClick(object sender, MouseButtonEventArgs e)
    {
        // A click before any banner has been shown does nothing.
        if (_currentBanner == null) return;
        
        // Only absolute http or https URLs are opened. Any other scheme or a malformed value is
        // ignored.
        var targetUrl = _currentBanner.ActualTargetUrl;
        if (!string.IsNullOrEmpty(targetUrl)
            && Uri.TryCreate(targetUrl, UriKind.Absolute, out var targetUri)
            && (targetUri.Scheme == Uri.UriSchemeHttp || targetUri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser instead of
                // being run as a file name.
                Process.Start(new ProcessStartInfo
                {
                    FileName = targetUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch { /* 打开链接失败时静默处理 */ }
        }
    }

    #endregion

    #region VPN Control
    
    /// <summary>
    /// Clicks during a transition are dropped. Otherwise the button toggles. With no node selected
    /// it opens the node list instead of connecting.
    /// </summary>
    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        if (_state == VpnState.Connecting || _state == VpnState.Disconnecting)
            return;
        
        if (_state == VpnState.Connected)
        {
            await DisconnectAsync();
        }
        else
        {
            if (_selectedNode == null)
            {
                // 跳转到节点列表页面
                ShowPage("nodelist");
                return;
            }
            
            await ConnectAsync();
        }
    }
    
    /// <summary>
    /// Connecting is set before the preflight so repeated clicks are ignored while the checks run.
    /// Starting the service alone can take many seconds.
    /// </summary>
    private async Task ConnectAsync()
    {
        SetState(VpnState.Connecting);
        
        // 预检：在实际连接前验证前置条件
        var preflight = await RunPreflightChecksAsync();
        // A preflight failure shows its own message, returns to Disconnected and reports the
        // failure. No connect attempt is made.
        if (!preflight.success)
        {
            MessageBox.Show(preflight.message, "连接失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            SetState(VpnState.Disconnected);
            // 上报预检失败（用于客服排查）
            _ = CrashReportService.ReportConnectionErrorAsync(
                $"[预检失败] {preflight.message}", _selectedNode?.Name);
            return;
        }
        
        // 最多重试 3 次（第一次 0s，后续 5s 间隔），应对 sing-box 内核 TUN 创建卡死 / 残留 wintun 等偶发问题
        const int maxAttempts = 3;
        // Up to three attempts. A failed result is retried only when IsTunRelatedError accepts its
        // message, but any exception is retried. For example, if attempt 1 reports that an adapter
        // already exists, the code waits 5 s and runs attempt 2, and a failure on attempt 3 is
        // always shown.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // The config is rebuilt on every attempt, so settings are read fresh each time.
                var config = GenerateSingboxConfig(_selectedNode!);
                var result = await _vpnClient.ConnectAsync(config);
                
                if (result.Success)
                {
                    SetState(VpnState.Connected);
                    _connectionStartTime = DateTime.Now;
                    // The uptime timer starts only after the service confirms the connection.
                    _timer!.Start();
                    return;
                }
                
                // 连接失败处理（仅为上报准备数据）
                var friendlyMessage = GetFriendlyErrorMessage(result.Message ?? string.Empty);
                // 判断是否需要重试：第一次失败且错误看起来与 TUN/路由相关时
                bool shouldRetry = attempt < maxAttempts 
                    && IsTunRelatedError(result.Message ?? string.Empty);
                
                // The 5 s wait comes before the next attempt.
                if (shouldRetry)
                {
                    // 重试前给 TUN 残留资源清理留时间
                    await Task.Delay(5000);
                    continue;
                }
                else
                {
                    MessageBox.Show(friendlyMessage, "连接失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    SetState(VpnState.Disconnected);
                    _ = CrashReportService.ReportConnectionErrorAsync(
                        result.Message, _selectedNode?.Name);
                    return;
                }
            }
            catch (Exception ex)
            {
                // 程序异常（同样可重试）
                // 连接异常处理
                if (attempt < maxAttempts)
                {
                    // Exceptions use the same 5 s gap and the same attempt limit as failed
                    // results.
                    await Task.Delay(5000);
                    continue;
                }
                // Only the final exception is shown and reported. Exceptions from earlier attempts
                // are dropped.
                var friendlyMessage = GetFriendlyErrorMessage(ex.Message);
                MessageBox.Show(friendlyMessage, "连接失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SetState(VpnState.Disconnected);
                _ = CrashReportService.ReportExceptionAsync(ex, "ConnectAsync");
                return;
            }
        }
        
        // 理论上不会走到这里（因为上面的 catch / else 确保循环退出），但保险起见
        SetState(VpnState.Disconnected);
    }
    
    /// <summary>
    /// Sends the stop request, then polls the status every 100 ms until the service reports not
    /// connected, returns a failed status or throws, up to 3 s in total. A further 300 ms wait
    /// follows. The state stays Disconnecting for the whole time, so the button ignores clicks.
    /// </summary>
    private async Task DisconnectAsync()
    {
        SetState(VpnState.Disconnecting);
        
        try
        {
            // A failed stop request does not end the method. The poll below decides when to
            // continue.
            await _vpnClient.DisconnectAsync();
        }
        catch { /* 断开 VPN 失败时仍继续 UI 状态更新 */ }

        // 轮询确认 VPN 已真正停止：最长等待 3 秒
        var deadline = DateTime.Now.AddMilliseconds(3000);
        // The loop is time-bounded. With fast status calls that is roughly 30 polls at most.
        while (DateTime.Now < deadline)
        {
            try
            {
                var status = await _vpnClient.GetStatusAsync();
                // Either an unsuccessful status call or IsConnected being false counts as stopped.
                if (!status.Success || !status.IsConnected) break;
            }
            catch { break; }  // 服务不可用 → VPN 已停止
            await Task.Delay(100);
        }

        // 额外 300ms 缓冲：sing-box 内核退出可能有几百毫秒的异步清理
        await Task.Delay(300);
        
        // The timer is stopped only after the wait, so the uptime keeps counting until the UI
        // shows Disconnected.
        _timer!.Stop();
        SetState(VpnState.Disconnected);
    }

    /// <summary>
    /// Called from the node list and from startup restore. The choice is saved before the UI
    /// updates, so it persists even if the later switch fails.
    /// </summary>
    private async void OnNodeSelected(Node node)
    {
        // 保存旧节点 ID 用于判断是否切换节点
        var oldNodeId = _selectedNode?.Id;
        _selectedNode = node;
        // Stored as text, matching the parse in InitializeAsync.
        _config.LastNodeId = node.Id.ToString();
        _config.Save();

        // 更新主界面
        NodeFlagContainer.Content = CreateFlagImage(GetNodeFlagCode(node));
        // The label combines the region display name and the node name.
        NodeName.Text = $"{node.RegionDisplayName} - {node.Name}";

        // 关闭节点列表页面
        ShowPage("home");

        // 如果已连接，执行快速切换
        if (_state == VpnState.Connected && oldNodeId != node.Id)
        {
            // A live connection is re-established only when the selection changes. Picking the
            // same node again does nothing.
            await SwitchNodeAsync();
        }
    }
    /// <summary>
    /// A single attempt with no retry. It calls ConnectAsync with the new config directly, without
    /// a disconnect first. Success restarts the uptime from zero. Every failure stops the timer and
    /// leaves the state Disconnected.
    /// </summary>
    private async Task SwitchNodeAsync()
    {
        SetState(VpnState.Connecting);

        // 预检
        var preflight = await RunPreflightChecksAsync();
        // The preflight is the same one ConnectAsync uses, shown under a switch-failure caption.
        if (!preflight.success)
        {
            MessageBox.Show(preflight.message, "切换失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            SetState(VpnState.Disconnected);
            _timer!.Stop();
            return;
        }

        try
        {
            var config = GenerateSingboxConfig(_selectedNode!);
            var result = await _vpnClient.ConnectAsync(config);
            
            if (result.Success)
            {
                _connectionStartTime = DateTime.Now;
                SetState(VpnState.Connected);
            }
            else
            {
                // 切换节点失败
                var friendlyMessage = GetFriendlyErrorMessage(result.Message ?? string.Empty);
                MessageBox.Show(friendlyMessage, "切换失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                SetState(VpnState.Disconnected);
                _timer!.Stop();
                _ = CrashReportService.ReportConnectionErrorAsync(
                    result.Message, _selectedNode?.Name);
            }
        }
        catch (Exception ex)
        {
            // 切换节点异常
            var friendlyMessage = GetFriendlyErrorMessage(ex.Message);
            MessageBox.Show(friendlyMessage, "切换失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            SetState(VpnState.Disconnected);
            _timer!.Stop();
            _ = CrashReportService.ReportExceptionAsync(ex, "SwitchNodeAsync");
        }
    }
    
    /// <summary>
    /// 连接前预检：验证系统版本、核心文件、服务状态
    /// </summary>
    private async Task<(bool success, string message)> RunPreflightChecksAsync()
    {
        // 1. 系统版本检查（需要 Windows 10 或更高版本）
        var osVersion = Environment.OSVersion.Version;
        // Only the major version is compared. Any value below 10 fails.
        if (osVersion.Major < 10)
        {
            // Major version 6 is mapped to a name by its minor number. For example, 6.1 becomes
            // "Windows 7", and other pairs are printed as numbers.
            var osName = osVersion.Major == 6
                ? osVersion.Minor switch { 1 => "Windows 7", 2 => "Windows 8", 3 => "Windows 8.1", _ => $"Windows {osVersion.Major}.{osVersion.Minor}" }
                : $"Windows {osVersion.Major}.{osVersion.Minor}";
            return (false, $"当前系统为 {osName}，TELDALIO 需要 Windows 10 或更高版本才能运行。\n\n请升级操作系统后再使用。");
        }
        
        // 2. 核心文件检查
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "TELDALIO");
        // Both files are looked up in a fixed folder under Program Files, not next to the running
        // executable.
        var singBoxPath = Path.Combine(installDir, "sing-box.exe");
        var wintunPath = Path.Combine(installDir, "wintun.dll");
        
        if (!File.Exists(singBoxPath))
        {
            return (false, $"核心组件缺失（sing-box.exe），可能被杀毒软件误删。\n\n请将 TELDALIO 安装目录加入杀毒软件白名单后重新安装。\n\n安装目录：{installDir}");
        }
        if (!File.Exists(wintunPath))
        {
            return (false, $"网络驱动缺失（wintun.dll），可能被杀毒软件误删。\n\n请将 TELDALIO 安装目录加入杀毒软件白名单后重新安装。\n\n安装目录：{installDir}");
        }
        
        // 3. 服务检查+自动启动
        var serviceCheck = await Task.Run(() => EnsureServiceRunning());
        if (!serviceCheck.success)
        {
            return serviceCheck;
        }
        
        return (true, "");
    }
    
    /// <summary>
    /// 检查 VPN 服务是否在运行，不在则尝试自动启动
    /// </summary>
    private (bool success, string message) EnsureServiceRunning()
    {
        // An already running service returns at once. Otherwise the service is started, the code
        // waits up to 15 s for Running and then sleeps 1.5 s before returning success.
        try
        {
            // The controller is disposed when the method returns.
            using var sc = new System.ServiceProcess.ServiceController("TELDALIOService");
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                return (true, "");
            
            sc.Start();
            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, 
                TimeSpan.FromSeconds(15));
            // 给服务一点初始化时间（命名管道监听器需要点时间）
            System.Threading.Thread.Sleep(1500);
            return (true, "");
        }
        catch (InvalidOperationException ex) when (ex.InnerException is not System.ComponentModel.Win32Exception { NativeErrorCode: 5 })
        {
            // This filter matches an InvalidOperationException whose inner error is not
            // access-denied (Win32 code 5), and reports it as a missing service. The code 5 case
            // falls to the next catch.
            return (false, "VPN服务未安装。\n\n请重新安装 TELDALIO。");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Reached by a Win32Exception itself, or by an InvalidOperationException wrapping
            // access-denied, and reported as a permission problem.
            return (false, "VPN服务未运行，且当前权限不足无法启动。\n\n请右键点击 TELDALIO → 以管理员身份运行。");
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // WaitForStatus throws this exception when the 15 s limit passes before the service
            // reaches Running.
            return (false, "VPN服务启动超时。\n\n请尝试重启电脑后再连接。");
        }
        catch (Exception ex)
        {
            // Any other exception is passed through with its raw message.
            return (false, $"VPN服务异常：{ex.Message}\n\n请尝试重启电脑后再连接。");
        }
    }
    
    /// <summary>
    /// 判断错误信息是否与 TUN/路由相关，适合一次静默重试
    /// </summary>
    private static bool IsTunRelatedError(string message)
    {
        // Lowercases the message and checks for plain substrings, so any message containing "tun"
        // or "device" qualifies. For example, "Device busy" returns true. An empty message returns
        // false, so no retry happens.
        if (string.IsNullOrEmpty(message)) return false;
        var lower = message.ToLowerInvariant();
        return lower.Contains("tun")          // TUN 创建失败
            || lower.Contains("wintun")       // wintun 驱动异常
            || lower.Contains("not ready")    // "The device is not ready for use"
            || lower.Contains("already exists")  // 残留 wintun 适配器冲突
            || lower.Contains("take too much time") // wintun 创建卡 5s
            || lower.Contains("device");      // 设备相关
    }
    
    /// <summary>
    /// 将底层错误信息转为用户友好的提示
    /// </summary>
    private static string GetFriendlyErrorMessage(string rawMessage)
    {
        // The checks are ordered and case-sensitive, and the first match wins. For example, a
        // message containing both "wintun.dll" and "already exists" gets the driver-load text
        // because that check comes first. An empty message gets the generic retry prompt.
        if (string.IsNullOrEmpty(rawMessage))
            return "连接失败，请重试";
        
        // sing-box 内核闪退（0xc0000005）—— 典型于 Win7
        if (rawMessage.Contains("0xc0000005") || rawMessage.Contains("Exception 0x"))
            return "VPN核心组件运行异常，可能与当前系统不兼容。\n请确保系统为 Windows 10 或更高版本，并尝试重启电脑";
        
        // 服务连接异常（管道超时 / 无法连接）
        if (rawMessage.Contains("服务超时") || rawMessage.Contains("无法连接到VPN服务"))
            return "VPN服务未运行，请尝试重启电脑后再连接";
        
        // IPv6 未启用（典型于 Win7 / Win10 IPv6 关闭场景）
        if ((rawMessage.Contains("set ipv6 address") || rawMessage.Contains("ipv6 address"))
            && (rawMessage.Contains("Element not found") || rawMessage.Contains("找不到元素") || rawMessage.Contains("not found")))
            return "您的系统未启用 IPv6 协议。\n请在『控制面板 → 网络和共享中心 → 更改适配器设置 → 右键当前网卡 → 属性』中勾选『Internet 协议版本 6 (TCP/IPv6)』后重试";
        
        // wintun 驱动问题（通常是杀毒软件拦截或驱动加载失败）
        if (rawMessage.Contains("cannot find the file") || rawMessage.Contains("找不到指定的文件") || rawMessage.Contains("wintun.dll"))
            return "网络驱动加载失败，请检查杀毒软件是否拦截了本程序，将安装目录加入白名单后重试";
        
        // TUN 设备相关问题
        if (rawMessage.Contains("not ready for use") || rawMessage.Contains("设备未就绪"))
            return "虚拟网卡初始化失败，可能与其他VPN软件冲突，请关闭其他VPN后重启电脑再试";
        
        // wintun 驱动残留冲突（上次异常退出留下的同名适配器）
        if (rawMessage.Contains("already exists") || rawMessage.Contains("文件已存在"))
            return "虚拟网卡被占用，请重启电脑后重试";
        
        // wintun 创建超时（Win7 常见，5 秒超时）
        if (rawMessage.Contains("take too much time") || rawMessage.Contains("TUN创建失败"))
            return "网络驱动加载超时，请重启电脑后重试。如持续出现，请检查杀毒软件设置";
        
        // 内存不足（sing-box 无法分配内存）
        if (rawMessage.Contains("cannot allocate memory")
            || rawMessage.Contains("out of memory")
            || rawMessage.Contains("内存不足")
            || rawMessage.Contains("OutOfMemory"))
            return "系统内存不足，VPN核心组件无法启动。\n请关闭其他大型程序（浏览器多标签 / 游戏 / 虚拟机等）后重试";
        
        // 配置验证失败
        if (rawMessage.Contains("配置验证失败"))
            return "连接配置异常，请切换其他节点重试";
        
        // sing-box.exe 找不到
        if (rawMessage.Contains("找不到sing-box"))
            return "核心组件缺失，请重新安装软件";
        
        // sing-box 进程异常退出
        if (rawMessage.Contains("sing-box退出") || rawMessage.Contains("sing-box已退出"))
            return "VPN核心进程异常退出。\n请尝试重启电脑，如持续出现请重新安装";
        
        // 服务通信问题
        if (rawMessage.Contains("通信错误") || rawMessage.Contains("pipe") || rawMessage.Contains("Broken pipe"))
            return "与VPN服务通信异常，请尝试重启电脑后再连接";
        
        // 权限不足
        if (rawMessage.Contains("拒绝访问") || rawMessage.Contains("Access") || rawMessage.Contains("denied"))
            return "权限不足，请右键点击程序 → 以管理员身份运行";
        
        // 默认兜底 —— 统一提示重启 + 客服（不再展示 sing-box 原始栈）
        return "连接失败，请重启电脑后重试。如持续出现请联系客服";
    }
    
    /// <summary>
    /// The field changes at once on the calling thread. The UI is updated synchronously through
    /// Dispatcher.Invoke. Connecting and Disconnecting change only the status text, so the
    /// background, button look and uptime panel keep their previous values until a final state
    /// arrives.
    /// </summary>
    private void SetState(VpnState state)
    {
        // Set before the UI work, so guards reading _state see the new phase immediately.
        _state = state;
        
        Dispatcher.Invoke(() =>
        {
            switch (state)
            {
                case VpnState.Disconnected:
                    StatusText.Text = I18n.T("disconnected");
                    MainBorder.Background = (Brush)FindResource("BrushBgDisconnected");
                    ConnectionTimePanel.Visibility = Visibility.Collapsed;
                    UpdateConnectButton(false);
                    break;
                    
                case VpnState.Connecting:
                    StatusText.Text = I18n.T("connecting");
                    break;
                    
                case VpnState.Connected:
                    StatusText.Text = I18n.T("connected");
                    MainBorder.Background = (Brush)FindResource("BrushBgConnected");
                    ConnectionTimePanel.Visibility = Visibility.Visible;
                    UpdateConnectButton(true);
                    break;
                    
                case VpnState.Disconnecting:
                    StatusText.Text = I18n.T("disconnecting");
                    break;
            }
        });
    }
    
    /// <summary>
    /// 更新连接按钮外观（外环颜色与背景渐变色）
    /// </summary>
    private void UpdateConnectButton(bool connected)
    {
        // 确保模板已应用，否则 FindName 可能返回 null
        ConnectButton.ApplyTemplate();
        // The ellipse lives in the control template and is found by name there. If the template
        // has no btnBg, only the outer ring changes.
        var bgCircle = ConnectButton.Template.FindName("btnBg", ConnectButton) as System.Windows.Shapes.Ellipse;
        
        if (connected)
        {
            // Connected look: a partly transparent ring (alpha 85 of 255) and a diagonal two-stop
            // gradient fill.
            OuterRing.Stroke = new SolidColorBrush(Color.FromArgb(85, 0, 184, 148));
            if (bgCircle != null)
            {
                bgCircle.Fill = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromRgb(0, 184, 148), 0),
                        new GradientStop(Color.FromRgb(0, 206, 201), 1)
                    }
                };
            }
        }
        else
        {
            // Disconnected look: a fainter ring (alpha 51) and a different gradient.
            OuterRing.Stroke = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255));
            if (bgCircle != null)
            {
                bgCircle.Fill = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromRgb(108, 92, 231), 0),
                        new GradientStop(Color.FromRgb(162, 155, 254), 1)
                    }
                };
            }
        }
    }
    
    #endregion

    #region Updates
    
    /// <summary>
    /// Hours come from TotalHours, so they can go past 24. For example, 26 h 5 m 3 s shows as
    /// "26:05:03".
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        var duration = DateTime.Now - _connectionStartTime;
        ConnectionTimeText.Text = $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }
    
    #endregion

    #region Update Check
    
    private async Task CheckForUpdateAsync()
    {
        try
        {
            // The client's own version is passed as a literal here. Any update the server reports
            // as needed makes the app exit.
            var updateInfo = await _apiService.CheckUpdateAsync("1.0.9");
            if (updateInfo != null && updateInfo.NeedUpdate)
            {
                // 显示更新对话框（阻止用户继续使用，所有更新都强制）
                var updateDialog = new UpdateDialog(
                    updateInfo.LatestVersion, 
                    updateInfo.UpdateMessage, 
                    updateInfo.DownloadUrl);
                // ShowDialog blocks until the dialog closes. Shutdown then runs whatever the
                // dialog returned, so the update is mandatory.
                updateDialog.ShowDialog();
                
                // 更新窗口关闭后退出程序
                Application.Current.Shutdown();
            }
        }
        catch (Exception)
        {
            // 检查更新失败时继续使用
        }
    }
    
    #endregion

    #region Sing-box Config
    
    /// <summary>
    /// Builds the sing-box JSON by string interpolation. Node fields are inserted as they are,
    /// without JSON escaping. Smart mode falls back to global when the CN rule-set file is missing.
    /// </summary>
    private string GenerateSingboxConfig(Node node)
    {
        // 判断智能模式是否应回退到全局模式
        var effectiveMode = _config.EffectiveProxyMode;
        string cnSetPath = "";
        
        // Only smart mode needs the rule-set file, so the path is checked only in that mode.
        if (effectiveMode == "smart")
        {
            // 体检路径：检查智能模式所需的 geoip-cn.srs 是否存在
            // 安装包缺少此文件时自动回退到全局模式
            cnSetPath = Path.Combine(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "TELDALIO"),
                "rule-set", "geoip-cn.srs");
            // A missing file turns smart into global, which leaves only the final proxy route.
            if (!File.Exists(cnSetPath))
            {
                effectiveMode = "global"; // → route.final = "proxy"
            }
        }
        
        // DNS settings depend on the settings value only.
        var dnsConfig = GetDnsConfig(effectiveMode);
        // The same UUID from ApiService is used for every node.
        var uuid = ApiService.HARDCODED_UUID;
        
        // TLS 配置
        var tlsConfig = "";
        // Each TLS fragment starts with a comma so it appends to the outbound object just after
        // the transport block. It is empty when TLS is off. The insecure variant also disables
        // certificate checking.
        if (node.Tls)
        {
            if (node.Insecure)
            {
                tlsConfig = $@",
      ""tls"": {{
        ""enabled"": true,
        ""server_name"": ""{node.Server}"",
        ""insecure"": true,
        ""utls"": {{
          ""enabled"": true,
          ""fingerprint"": ""chrome""
        }}
      }}";
            }
            else
            {
                tlsConfig = $@",
      ""tls"": {{
        ""enabled"": true,
        ""server_name"": ""{node.Server}"",
        ""utls"": {{
          ""enabled"": true,
          ""fingerprint"": ""chrome""
        }}
      }}";
            }
        }

        // 智能模式透明规则（smart mode only）
        string smartRouteRules = "";
        string smartRuleSetDecl = "";
        
        // In smart mode a rule sending geoip-cn addresses direct is added after the private-IP
        // rule, and the local rule-set is declared inside route.
        if (effectiveMode == "smart")
        {
            // Backslashes are doubled for the JSON string. For example, C:\Program Files\...
            // becomes C:\\Program Files\\....
            var s = cnSetPath.Replace("\\", "\\\\");
            smartRouteRules = $@",
      {{ ""rule_set"": [""geoip-cn""], ""outbound"": ""direct"" }}";
            smartRuleSetDecl = $@",
    ""rule_set"": [
      {{ ""tag"": ""geoip-cn"", ""type"": ""local"", ""format"": ""binary"", ""path"": ""{s}"" }}
    ]";
        }

        // Traffic is captured by a TUN inbound with auto_route and strict_route. Rules run in
        // order: DNS to dns-out, private IPs direct, CN IPs direct (smart mode only), and
        // everything else to the proxy outbound.
        var config = $@"{{
  ""log"": {{ ""level"": ""info"", ""timestamp"": true }},
  {dnsConfig},
  ""inbounds"": [
    {{
      ""type"": ""tun"",
      ""tag"": ""tun-in"",
      ""interface_name"": ""teldalio"",
      ""inet4_address"": ""172.19.0.1/30"",
      ""inet6_address"": ""fdfe:dcba:9876::1/126"",
      ""mtu"": 9000,
      ""auto_route"": true,
      ""strict_route"": true,
      ""stack"": ""mixed"",
      ""sniff"": true,
      ""sniff_override_destination"": true
    }}
  ],
  ""outbounds"": [
    {{
      ""type"": ""vless"",
      ""tag"": ""proxy"",
      ""server"": ""{node.Server}"",
      ""server_port"": {node.Port},
      ""uuid"": ""{uuid}"",
      ""transport"": {{
        ""type"": ""ws"",
        ""path"": ""{node.Path}""
      }}{tlsConfig}
    }},
    {{ ""type"": ""direct"", ""tag"": ""direct"" }},
    {{ ""type"": ""block"", ""tag"": ""block"" }},
    {{ ""type"": ""dns"", ""tag"": ""dns-out"" }}
  ],
  ""route"": {{
    ""rules"": [
      {{ ""protocol"": ""dns"", ""outbound"": ""dns-out"" }},
      {{ ""ip_is_private"": true, ""outbound"": ""direct"" }}{smartRouteRules}
    ],
    ""auto_detect_interface"": true,
    ""final"": ""proxy""{smartRuleSetDecl}
  }}
}}";

        return config;
    }
    
    /// <summary>
    /// A null DnsServer counts as "system". Any name other than the three listed, including
    /// "system", gets the default DNS-over-HTTPS address. The resolver uses the direct outbound, so
    /// lookups bypass the proxy.
    /// </summary>
    private string GetDnsConfig(string effectiveMode)
    {
        var dnsMode = _config.DnsServer ?? "system";
        var dnsAddress = dnsMode switch
        {
            "google" => "https://8.8.8.8/dns-query",
            "cloudflare" => "https://1.1.1.1/dns-query",
            "quad9" => "https://9.9.9.9/dns-query",
            _ => "https://223.5.5.5/dns-query"
        };
        
        // Built by concatenation instead of interpolation, so its single braces need no escaping.
        return @"""dns"": {
    ""servers"": [
      {""tag"": ""primary-dns"", ""address"": """ + dnsAddress + @""", ""detour"": ""direct""}
    ],
    ""final"": ""primary-dns"",
    ""strategy"": ""prefer_ipv4""
  }";
    }
    #endregion

    protected override void OnClosed(EventArgs e)
    {
        // Only the uptime timer is stopped here.
        _timer?.Stop();
        base.OnClosed(e);
    }

    /// <summary>
    /// 创建国旗图片控件，加载本地 flags/ 目录下的 PNG 图片
    /// </summary>
    private FrameworkElement CreateFlagImage(string countryCode)
    {
        // Codes that are not exactly two characters get a globe placeholder. Valid codes are
        // uppercased before use.
        if (string.IsNullOrEmpty(countryCode) || countryCode.Length != 2)
        {
            return CreateFallbackFlag("🌍");
        }
        
        var code = countryCode.ToUpper();
        
        try
        {
            // 从相对路径加载 flags/{code}.png
            var flagPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flags", $"{code}.png");
            
            // The PNG is looked up in a flags folder under the app base directory. A missing file
            // falls through to a text box showing the code.
            if (File.Exists(flagPath))
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(flagPath, UriKind.Absolute);
                // OnLoad caching reads the file fully at EndInit, so the file is not kept open.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                
                return new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Width = 32,
                    Height = 24,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }
        catch { /* 加载国旗图片失败时 fallback 到文字显示 */ }
        
        // flags/ 目录中没有对应的 PNG → fallback 显示国家代码
        return CreateFallbackFlag(code);
    }
    
    /// <summary>
    /// 创建兜底显示：无图片时用国家代码文字替代
    /// </summary>
    private FrameworkElement CreateFallbackFlag(string text)
    {
        // The text box is the same 32x24 size as a flag image, so the layout does not shift. Text
        // of two or fewer UTF-16 units uses font size 10, and longer text uses 16.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            Width = 32,
            Height = 24,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontSize = text.Length <= 2 ? 10 : 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }
    
    /// <summary>
    /// 获取节点国旗代码（区分 HK/MO/TW）
    /// </summary>
    private string GetNodeFlagCode(Models.Node? node)
    {
        // A null node gives an empty code, which CreateFlagImage turns into the globe.
        if (node == null) return "";
        var specialRegions = new HashSet<string> { "HK", "MO", "TW" };
        var cityCode = node.CityCode?.ToUpper();
        // A CityCode of HK, MO or TW, in any case, takes priority over CountryCode. For example,
        // "hk" returns "HK". Any other city code falls back to CountryCode.
        if (!string.IsNullOrEmpty(cityCode) && specialRegions.Contains(cityCode))
        {
            return cityCode;
        }
        return node.CountryCode ?? "";
    }
}
