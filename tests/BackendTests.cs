/*
 * Runs ApiService and CrashReportService over HTTP against a BackendServer on a loopback port,
 * with the expected values read from the same backend.json the server answers from. The
 * constructor starts the server and points the TELDALIO_OSS_URL environment variable at its
 * /baseurl.json, which replies with the server's own base URL, so the services are expected to
 * find the API from there. Dispose stops the server and clears the variable. xUnit builds a new
 * instance of the class for each test, so every test gets its own server, port and report queues.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TELDALIO.Client.Services;
using TELDALIO.Stubs;
using Xunit;

namespace TELDALIO.Client.Tests
{
    /// <summary>ApiService and CrashReportService against the backend stand-in on a loopback port.</summary>
    public class BackendTests : IDisposable
    {
        private readonly BackendServer _backend = new BackendServer(TestSetup.FreePort());
        /// <summary>
        /// Parsed apart from the server's copy, so the asserts compare what the client made of the
        /// served data with the file itself rather than with fixed numbers.
        /// </summary>
        private readonly JObject _data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend.json")));

        public BackendTests()
        {
            _backend.Start();
            UseMirrors(_backend.BaseUrl + "/baseurl.json");
        }

        public void Dispose()
        {
            _backend.Stop();
            UseMirrors(null);
        }

        /// <summary>
        /// Environment variables are process-wide, so any code in the process that reads this one
        /// during a test is sent to this test's server.
        /// </summary>
        private static void UseMirrors(string? urls) => Environment.SetEnvironmentVariable("TELDALIO_OSS_URL", urls);

        [Fact]
        public async Task StartupSyncLoadsTheRegionsAndNodes()
        {
            var config = await new ApiService().GetConfigAsync();

            Assert.Equal((long)_data["nodes_version"]!, config.NodesVersion);
            // Sequence equality also checks order, so the client must keep the regions in the
            // order backend.json lists them.
            Assert.Equal(_data["regions"]!.Select(r => (string?)r["city_name"]), config.Regions.Select(r => r.CityName));
            // The literals from here on are not read from _data and must change together with
            // backend.json; the display name is country and city joined as ModelTests checks.
            var tokyo = config.Regions[0];
            Assert.Equal("Japan · Tokyo", tokyo.DisplayName);
            Assert.Equal(102, tokyo.BestNode!.Id);
            Assert.Equal("127.0.0.1", tokyo.BestNode.Server);
            Assert.Equal("HK", config.Regions[1].CityCode);
        }

        [Fact]
        public async Task MirrorThatIsDownIsSkipped()
        {
            // The list is separated by ";" and nothing is started on the first entry's port, so
            // the client has to move on to the second mirror after the first one fails.
            UseMirrors($"http://127.0.0.1:{TestSetup.FreePort()}/baseurl.json;{_backend.BaseUrl}/baseurl.json");
            var api = new ApiService();

            Assert.True(await api.FetchCdnUrlAsync());
            Assert.NotNull(await api.GetConfigAsync());
        }

        [Fact]
        public async Task NoMirrorReachableGivesNull()
        {
            UseMirrors($"http://127.0.0.1:{TestSetup.FreePort()}/baseurl.json");

            // With only the dead mirror, GetConfigAsync is expected to return null rather than
            // throw.
            Assert.Null(await new ApiService().GetConfigAsync());
        }

        [Fact]
        public async Task OnlyAnOlderVersionIsToldToUpdate()
        {
            var api = new ApiService();
            // The stub sets need_update only when the X-App-Version header parses as a version
            // strictly lower than latest_version, so "1.0.0" gives true and an equal version gives
            // false; the test thus also relies on ApiService sending this argument in that header.
            var update = await api.CheckUpdateAsync("1.0.0");

            Assert.True(update.NeedUpdate);
            Assert.Equal((string?)_data["update"]!["latest_version"], update.LatestVersion);
            Assert.Equal((string?)_data["update"]!["download_url"], update.DownloadUrl);
            // The client's own version, which the shipped data holds as the latest.
            Assert.False((await api.CheckUpdateAsync("1.0.9")).NeedUpdate);
        }

        [Fact]
        public async Task AdsAndForceGlobalSwitchArrive()
        {
            var api = new ApiService();
            var ads = await api.GetAdsAsync();
            var appConfig = await api.GetAppConfigAsync();

            // These numbers and URLs come from backend.json and must follow it.
            Assert.Equal(8, ads.RotationInterval);
            Assert.Equal(new long[] { 2, 1 }, ads.Banners.Select(b => b.Id));
            Assert.True(ads.Banners[0].IsVideo);
            Assert.Equal("http://127.0.0.1/welcome", ads.Banners[1].ActualTargetUrl);
            Assert.True(appConfig.SmartModeForceGlobal);
        }

        [Fact]
        public async Task DeviceReportCarriesTheDeviceIdAndSystem()
        {
            await new ApiService().ReportDeviceAsync();

            // Assert.Single holds because this test's server is new and the stub queues one entry
            // per report-device request, paired with its X-Device-ID header.
            var (deviceId, body) = Assert.Single(_backend.DeviceReports);
            Assert.Equal(ConfigService.Instance.DeviceId, deviceId);
            var json = JObject.Parse(body);
            Assert.Equal(ConfigService.Instance.GetOsVersion(), (string?)json["os"]);
            Assert.Equal(Environment.MachineName, (string?)json["model"]);
            Assert.Equal(ConfigService.Instance.Language, (string?)json["language"]);
        }

        [Fact]
        public async Task ExceptionsAndConnectionFailuresAreReported()
        {
            // Each call is awaited before the next and the stub enqueues before it answers, so the
            // queue holds the exception report first and reports[0] and reports[1] follow the call
            // order.
            await CrashReportService.ReportExceptionAsync(new InvalidOperationException("节点列表为空"), "InitializeAsync");
            await CrashReportService.ReportConnectionErrorAsync("配置验证失败", "Tokyo 02");

            Assert.Equal(2, _backend.CrashReports.Count);
            Assert.All(_backend.CrashReports, r => Assert.Equal(ConfigService.Instance.DeviceId, r.DeviceId));
            var reports = _backend.CrashReports.Select(r => JObject.Parse(r.Body)).ToArray();
            Assert.Equal("System.InvalidOperationException", (string?)reports[0]["exception_type"]);
            Assert.Equal("节点列表为空", (string?)reports[0]["exception_message"]);
            // extra_info arrives as a JSON string inside the body, hence the second parse.
            Assert.Equal("InitializeAsync", (string?)JObject.Parse((string)reports[0]["extra_info"]!)["context"]);
            Assert.Equal("VPN.ConnectionError", (string?)reports[1]["exception_type"]);
            var extra = JObject.Parse((string)reports[1]["extra_info"]!);
            Assert.Equal("Tokyo 02", (string?)extra["node_name"]);
        }
    }
}
