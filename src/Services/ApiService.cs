/*
 * Resolves a server base address at runtime and then calls the client API endpoints against it.
 * FetchCdnUrlAsync tries each OSS source in turn, reads a candidate address from it and keeps the
 * first one that passes CheckCdnHealthAsync in _baseUrl. Every public endpoint method calls
 * FetchCdnUrlAsync first while _baseUrl is still empty, then sends its request through the shared
 * _client. Failures are folded into a null result, or are ignored for the device report. The
 * classes at the end map the JSON envelopes that these calls parse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TELDALIO.Client.Models;

namespace TELDALIO.Client.Services
{
    /// <summary>
    /// Its only mutable state is _baseUrl, which every endpoint method reads, and the two
    /// HttpClient instances, which live as long as the service does.
    /// </summary>
    public class ApiService
    {
        public const string HARDCODED_UUID = "00000000-0000-0000-0000-000000000000";

        // OSS 源，依次顺序获取 CDN 地址
        private static readonly string[] OssUrls = new[]
        {
            "https://oss-primary.example/baseurl.json",
            "https://oss-backup.example/baseurl.json",
        };

        // 动态 CDN 地址（从 OSS 获取，不硬编码域名）
        private string _baseUrl = null;
        /// <summary>
        /// Used for the OSS downloads and for all API calls, with a 30 second timeout. It carries
        /// the device id header set once in the constructor and the language headers that are
        /// rewritten before most calls.
        /// </summary>
        private readonly HttpClient _client;
        /// <summary>
        /// Has a 5 second timeout so that an unreachable candidate address fails fast during
        /// resolution instead of holding up FetchCdnUrlAsync for the full 30 seconds.
        /// </summary>
        private readonly HttpClient _healthClient;

        public ApiService()
        {
            // A single handler backs both clients, so requests from either one go through
            // ValidateCertificate.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ValidateCertificate
            };
            _client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            _healthClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
            string deviceId = ConfigService.Instance.DeviceId;
            // Set as a default header, so every request sent through _client carries the device id
            // without each method adding it.
            _client.DefaultRequestHeaders.Add("X-Device-ID", deviceId);
        }

        /// <summary>
        /// HttpHeaders.Add appends a value to a header that already exists instead of replacing it,
        /// so both headers are removed first; otherwise each call would add another language value.
        /// The configured language is used, and the system language only when the configured one is
        /// null.
        /// </summary>
        private void UpdateLanguageHeaders()
        {
            string language = ConfigService.Instance.Language ?? I18n.GetSystemLanguage();
            _client.DefaultRequestHeaders.Remove("Accept-Language");
            _client.DefaultRequestHeaders.Remove("X-Device-Language");
            _client.DefaultRequestHeaders.Add("Accept-Language", language);
            _client.DefaultRequestHeaders.Add("X-Device-Language", language);
        }

        private bool ValidateCertificate(HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            // A certificate is accepted only when the platform reports no policy errors. Any error
            // fails the TLS handshake, and the request then throws an exception that each caller
            // catches.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 依次请求 OSS 源，拿到 CDN 地址后检查健康
        /// 健康则全局复用，不重新获取
        /// </summary>
        public async Task<bool> FetchCdnUrlAsync()
        {
            // A semicolon-separated TELDALIO_OSS_URL replaces the built-in list, and its sources
            // are tried in order. Empty entries are dropped, so "a;;b" gives two sources. A value
            // made only of semicolons gives none, so the loop never runs and the method returns
            // false. When the variable is unset, OssUrls is used.
            foreach (var ossUrl in Environment.GetEnvironmentVariable("TELDALIO_OSS_URL")?.Split(';', StringSplitOptions.RemoveEmptyEntries) ?? OssUrls)
            {
                try
                {
                    var json = await _client.GetStringAsync(ossUrl);
                    var ossResp = JsonConvert.DeserializeObject<OssResponse>(json);
                    // The OSS envelope signals success with code 200, unlike the API envelopes
                    // below, which use 0.
                    if (ossResp?.Code == 200)
                    {
                        // Trailing slashes are trimmed because every later path starts with "/".
                        // For example, "host/" becomes "host", and the health URL becomes
                        // "host/api/v1/health" instead of containing a double slash.
                        string cdn = ossResp.Data?.TrimEnd('/');
                        // An empty address or a failed health check skips this source, exactly
                        // like a failed download does.
                        if (!string.IsNullOrEmpty(cdn) && await CheckCdnHealthAsync(cdn))
                        {
                            // The first healthy address is kept for all later calls; no code here
                            // clears or re-checks it.
                            _baseUrl = cdn;
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // continue next OSS
                }
            }
            // Reached only when every source failed to download, parse, return code 200 or pass
            // the health check.
            return false;
        }

        /// <summary>
        /// 健康检查：/api/v1/health 返回 code==0 则健康
        /// </summary>
        private async Task<bool> CheckCdnHealthAsync(string cdnUrl)
        {
            try
            {
                // GetStringAsync throws on a non-success status and on timeout, and the catch
                // below turns either into "unhealthy".
                string url = cdnUrl + "/api/v1/health";
                var json = await _healthClient.GetStringAsync(url);
                var resp = JsonConvert.DeserializeObject<HealthResponse>(json);
                // Code is an int, so a JSON object with no code field deserializes to 0 and counts
                // as healthy. A body of literal null gives a null resp and fails.
                return resp?.Code == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<ConfigResponse> GetConfigAsync(long nodesVersion = 0)
        {
            // The base address is resolved on the first call. If no source works, null is returned
            // without attempting the request.
            if (string.IsNullOrEmpty(_baseUrl))
            {
                if (!await FetchCdnUrlAsync()) return null;
            }

            try
            {
                // Refreshed on every call so that a language change made since the previous
                // request is sent.
                UpdateLanguageHeaders();
                // Passes the caller's node list version, which is 0 by default.
                string url = $"{_baseUrl}/api/v1/client/config?nodes_version={nodesVersion}";
                var json = await _client.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<ApiResponse<ConfigResponse>>(json);
                // Data is returned only for code 0 with a non-null body. Every other outcome,
                // including exceptions, is null, so callers cannot tell a network failure from a
                // server rejection.
                if (response?.Code == 0 && response.Data != null)
                {
                    // nodeCount is computed but never read.
                    int nodeCount = 0;
                    if (response.Data.Regions != null)
                    {
                        foreach (var region in response.Data.Regions)
                        {
                            nodeCount += region.Nodes?.Count ?? 0;
                        }
                    }
                    return response.Data;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>获取广告配置</summary>
        public async Task<AdConfigData> GetAdsAsync()
        {
            if (string.IsNullOrEmpty(_baseUrl))
            {
                if (!await FetchCdnUrlAsync()) return null;
            }

            try
            {
                UpdateLanguageHeaders();
                // Follows the same pattern as GetConfigAsync: resolve lazily, refresh the language
                // headers, and return Data only for code 0 with non-null data.
                string url = $"{_baseUrl}/api/v1/client/ads";
                var json = await _client.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<ApiResponse<AdConfigData>>(json);
                if (response?.Code == 0 && response.Data != null)
                {
                    return response.Data;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>检查更新</summary>
        public async Task<UpdateInfo> CheckUpdateAsync(string currentVersion)
        {
            if (string.IsNullOrEmpty(_baseUrl))
            {
                if (!await FetchCdnUrlAsync()) return null;
            }

            try
            {
                // 构建请求，带上版本和平台信息
                string url = $"{_baseUrl}/api/v1/client/check-update";
                // Built as a request message so that the platform and version headers apply to
                // this call only. The language headers are not refreshed here, so this call
                // carries whatever values the last refresh left.
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-Device-ID", ConfigService.Instance.DeviceId);
                request.Headers.Add("X-Platform", "windows");
                request.Headers.Add("X-App-Version", currentVersion);

                // SendAsync does not throw on a non-success status, unlike GetStringAsync, so an
                // error body is still parsed. If that body is not JSON, the parse throws and null
                // is returned.
                var json = await (await _client.SendAsync(request)).Content.ReadAsStringAsync();
                var response = JsonConvert.DeserializeObject<ApiResponse<UpdateInfo>>(json);
                // On code 0, Data is returned as is, and it may be null.
                return response?.Code == 0 ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>获取应用配置（官网/联系/隐私/智能模式强制全局）</summary>
        public async Task<AppConfigData> GetAppConfigAsync()
        {
            if (string.IsNullOrEmpty(_baseUrl))
            {
                if (!await FetchCdnUrlAsync()) return null;
            }

            try
            {
                UpdateLanguageHeaders();
                string url = $"{_baseUrl}/api/v1/client/app-config";
                var json = await _client.GetStringAsync(url);
                var response = JsonConvert.DeserializeObject<ApiResponse<AppConfigData>>(json);
                // Success depends only on code 0; a missing data object comes back as null.
                return response?.Code == 0 ? response.Data : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>上报设备信息到服务器</summary>
        public async Task ReportDeviceAsync()
        {
            if (string.IsNullOrEmpty(_baseUrl))
            {
                // Without a base address, the report is skipped silently.
                if (!await FetchCdnUrlAsync()) return;
            }

            try
            {
                string url = $"{_baseUrl}/api/v1/client/report-device";
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("X-Device-ID", ConfigService.Instance.DeviceId);
                request.Headers.Add("X-Platform", "windows");
                request.Headers.Add("X-App-Version", "1.0.0");

                // Serialized as a JSON object with the keys os, model and language. The language
                // is the configured value, not the system fallback that UpdateLanguageHeaders
                // uses.
                var body = new { os = ConfigService.Instance.GetOsVersion(), model = ConfigService.Instance.GetDeviceModel(), language = ConfigService.Instance.Language };
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                // The response is not read, and any exception is swallowed below, so a failed
                // report never reaches the caller.
                await _client.SendAsync(request);
            }
            catch (Exception)
            {
            }
        }
    }

    // ========== API响应模型 ==========

    /// <summary>OSS baseurl.json 响应</summary>
    public class OssResponse
    {
        [JsonProperty("code")] public int Code { get; set; }
        /// <summary>
        /// The OSS envelope names its text field "msg", while HealthResponse and ApiResponse use
        /// "message".
        /// </summary>
        [JsonProperty("msg")] public string Msg { get; set; }
        [JsonProperty("data")] public string Data { get; set; }
    }

    /// <summary>健康检查响应 /api/v1/health</summary>
    public class HealthResponse
    {
        [JsonProperty("code")] public int Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    /// <summary>
    /// Generic envelope shared by all API endpoints; the callers above treat code 0 as success and
    /// read data only then.
    /// </summary>
    public class ApiResponse<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class ConfigResponse
    {
        [JsonProperty("nodes_version")]
        public long NodesVersion { get; set; }

        [JsonProperty("regions")]
        public List<NodeRegion> Regions { get; set; }
    }

    public class UpdateInfo
    {
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("need_update")]
        public bool NeedUpdate { get; set; }

        [JsonProperty("update_message")]
        public string UpdateMessage { get; set; }
    }

    public class AppConfigData
    {
        [JsonProperty("website_url")]    public string WebsiteUrl { get; set; }
        [JsonProperty("contact_url")]    public string ContactUrl { get; set; }
        [JsonProperty("privacy_url")]    public string PrivacyUrl { get; set; }
        [JsonProperty("smart_mode_force_global")] public bool SmartModeForceGlobal { get; set; }
    }
}
