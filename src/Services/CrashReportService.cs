/*
 * Sends crash and error reports to a backend as JSON POSTs. ReportExceptionAsync and
 * ReportConnectionErrorAsync each build an extra-info JSON string and pass it to ReportErrorAsync,
 * which swallows all of its own failures. ReportErrorAsync first requires
 * ApiService.FetchCdnUrlAsync to return true, then fills a CrashReportRequest with the fixed
 * version values and with OS, machine and architecture details. It resolves the target base URL
 * separately through GetBaseUrlAsync, which tries each config URL in order and takes the first
 * response with code 200 and non-empty data. The device id header comes from ConfigService, so the
 * first report can trigger config loading.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TELDALIO.Client.Services
{
    /// <summary>
    /// 客户端崩溃上报服务
    /// </summary>
    public static class CrashReportService
    {
        /// <summary>
        /// Sent as app_version and version_code in every report.
        /// </summary>
        private const string AppVersion = "1.0.9";
        private const long VersionCode = 109;

        /// <summary>
        /// 上报崩溃日志到 API 端
        /// </summary>
        /// <param name="exceptionType">异常类型</param>
        /// <param name="exceptionMessage">异常消息</param>
        /// <param name="stackTrace">堆栈跟踪</param>
        /// <param name="extraInfo">额外信息 (JSON)</param>
        public static async Task ReportErrorAsync(string exceptionType, string exceptionMessage, string? stackTrace = null, string? extraInfo = null)
        {
            try
            {
                // 使用 ApiService 获取正确的后端 URL
                var apiService = new ApiService();
                // A false result drops the report; this call serves only as a gate, because the
                // URL actually posted to comes from GetBaseUrlAsync below.
                var hasValidUrl = await apiService.FetchCdnUrlAsync();
                if (!hasValidUrl)
                {
                    return; // 无法获取后端 URL
                }

                // Null arguments become "UnknownError" or empty strings, so no field is serialized
                // as null; the architecture is the lowercased enum name, such as X64 becoming
                // "x64", and CrashTime is local time with no zone offset.
                var request = new CrashReportRequest
                {
                    Platform = "windows",
                    AppVersion = AppVersion,
                    VersionCode = VersionCode,
                    OSVersion = GetOSVersion(),
                    DeviceModel = GetDeviceModel(),
                    DeviceArch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLower(),
                    ExceptionType = exceptionType ?? "UnknownError",
                    ExceptionMessage = exceptionMessage ?? "",
                    StackTrace = stackTrace ?? "",
                    ExtraInfo = extraInfo ?? "",
                    CrashTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                using var client = new HttpClient();
                // The timeout covers the whole POST; a slow server ends in a cancellation
                // exception that the catch below absorbs.
                client.Timeout = TimeSpan.FromSeconds(10);
                // Reading Instance here loads the config on first use, which may create the config
                // file and derive a device id.
                client.DefaultRequestHeaders.Add("X-Device-ID", ConfigService.Instance.DeviceId);

                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // 从 API 端获取 base URL
                var baseUrl = await GetBaseUrlAsync();
                if (string.IsNullOrEmpty(baseUrl))
                {
                    return; // 无法获取 base URL，跳过上报
                }

                var url = baseUrl + "/api/v1/client/crash-report";
                var response = await client.PostAsync(url, content);
                // The body is read and discarded, and the status code is not inspected, so a
                // rejected report looks the same to the caller as an accepted one.
                await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 上报异常
        /// </summary>
        public static async Task ReportExceptionAsync(Exception ex, string? context = null)
        {
            // The context is wrapped as {"context": ...}; a null or empty context sends no extra
            // info, which ReportErrorAsync turns into "".
            var extraInfo = string.IsNullOrEmpty(context) ? null : JsonConvert.SerializeObject(new { context });
            await ReportErrorAsync(
                ex.GetType().FullName,
                ex.Message,
                ex.StackTrace,
                extraInfo
            );
        }

        /// <summary>
        /// 上报连接错误
        /// </summary>
        public static async Task ReportConnectionErrorAsync(string errorMessage, string? nodeName = null)
        {
            // The service status is queried before sending, and node_name serializes as null when
            // no name is given.
            var extraInfo = JsonConvert.SerializeObject(new
            {
                node_name = nodeName,
                service_status = await CheckServiceStatusAsync()
            });
            await ReportErrorAsync(
                "VPN.ConnectionError",
                errorMessage,
                System.Environment.StackTrace,
                extraInfo
            );
        }

        /// <summary>
        /// 检查 TELDALIOService 后台服务状态
        /// </summary>
        private static async Task<string> CheckServiceStatusAsync()
        {
            try
            {
                // Returns the status enum name, such as "Running" or "Stopped"; any exception,
                // such as when no service by that name exists, maps to "NotFound".
                using var sc = new System.ServiceProcess.ServiceController("TELDALIOService");
                return sc.Status.ToString();
            }
            catch
            {
                return "NotFound";
            }
        }

        /// <summary>
        /// 从 API 端获取最新的 base URL
        /// </summary>
        private static async Task<string?> GetBaseUrlAsync()
        {
            // When set, the environment variable replaces the built-in list entirely, with entries
            // separated by semicolons, so "a;;b" yields two URLs; a value holding only separators
            // leaves the list empty, and the method returns null.
            var cdnUrls = Environment.GetEnvironmentVariable("TELDALIO_OSS_URL")?.Split(';', StringSplitOptions.RemoveEmptyEntries) ?? new[]
            {
                "https://config-a.example/baseurl.json",
                "https://config-b.example/baseurl.json"
            };

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

            foreach (var cdnUrl in cdnUrls)
            {
                try
                {
                    var responseJson = await client.GetStringAsync(cdnUrl);
                    var response = JsonConvert.DeserializeObject<OssResponse>(responseJson);
                    
                    // The trailing slash is trimmed so that appending "/api/v1/..." does not
                    // produce a double slash.
                    if (response?.Code == 200 && !string.IsNullOrEmpty(response.Data))
                    {
                        return response.Data.TrimEnd('/');
                    }
                }
                catch
                {
                    // 忽略错误，尝试下一个 URL
                }
            }

            // 没有可用的 URL
            return null;
        }

        private static string GetOSVersion()
        {
            try
            {
                var osVersion = Environment.OSVersion;
                // Build numbers from 22000 up report "Windows 11" although its major version is
                // still 10; for example, 10.0.22631 gives "Windows 11 22631", and 6.1.7601 gives
                // "Windows 7 7601".
                var versionName = osVersion.Version.Major switch
                {
                    10 when osVersion.Version.Build >= 22000 => "Windows 11",
                    10 => "Windows 10",
                    6 when osVersion.Version.Minor == 3 => "Windows 8.1",
                    6 when osVersion.Version.Minor == 2 => "Windows 8",
                    6 when osVersion.Version.Minor == 1 => "Windows 7",
                    _ => "Windows"
                };
                return $"{versionName} {osVersion.Version.Build}";
            }
            catch
            {
                return "Windows Unknown";
            }
        }

        private static string GetDeviceModel()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "Unknown";
            }
        }
    }

    /// <summary>
    /// 崩溃上报请求数据
    /// </summary>
    public class CrashReportRequest
    {
        /// <summary>
        /// These snake_case JSON keys form the report body the backend receives; renaming a C#
        /// property leaves the wire format unchanged.
        /// </summary>
        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("version_code")]
        public long VersionCode { get; set; }

        [JsonProperty("os_version")]
        public string OSVersion { get; set; }

        [JsonProperty("device_model")]
        public string DeviceModel { get; set; }

        [JsonProperty("device_arch")]
        public string DeviceArch { get; set; }

        [JsonProperty("exception_type")]
        public string ExceptionType { get; set; }

        [JsonProperty("exception_message")]
        public string ExceptionMessage { get; set; }

        [JsonProperty("stack_trace")]
        public string StackTrace { get; set; }

        [JsonProperty("extra_info")]
        public string ExtraInfo { get; set; }

        [JsonProperty("crash_time")]
        public string CrashTime { get; set; }
    }
}
