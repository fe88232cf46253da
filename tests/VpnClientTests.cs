/*
 * Runs VpnClient's connect, status and disconnect calls against VpnServiceStub, which WithService
 * starts before and stops after each test. Config holds a ready sing-box config read from the
 * output folder. Failures are expected back as results with Success false and a message, not as
 * exceptions.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TELDALIO.Client.Services;
using TELDALIO.Stubs;
using Xunit;

namespace TELDALIO.Client.Tests
{
    /// <summary>VpnClient against the service stand-in on the pipe.</summary>
    public class VpnClientTests
    {
        /// <summary>The config that MainWindow.GenerateSingboxConfig builds for node 102 in global mode.</summary>
        private static readonly string Config = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "singbox-config.json"));

        private static async Task WithService(Func<VpnClient, Task> calls)
        {
            var service = new VpnServiceStub();
            service.Start();
            try
            {
                // VpnClient has no read timeout: a service that never answers fails here.
                await calls(new VpnClient()).WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                // Stopped in finally so a failed assertion or a timeout still frees the pipe for
                // the next test.
                service.Stop();
            }
        }

        [Fact]
        public Task ConnectStatusDisconnect() => WithService(async client =>
        {
            var connect = await client.ConnectAsync(Config);
            Assert.True(connect.Success, connect.Message);
            Assert.True(connect.IsConnected);
            Assert.True((await client.GetStatusAsync()).IsConnected);

            Assert.True((await client.DisconnectAsync()).Success);
            var status = await client.GetStatusAsync();
            Assert.True(status.Success);
            Assert.False(status.IsConnected);
        });

        [Fact]
        public Task ConfigWithoutProxyServerFailsValidation() => WithService(async client =>
        {
            // Removes the server line only if the file has exactly this text, spacing and trailing
            // comma included; if singbox-config.json is reformatted the config stays whole and the
            // assertion fails.
            var result = await client.ConnectAsync(Config.Replace("\"server\": \"127.0.0.1\",", ""));
            Assert.False(result.Success);
            Assert.StartsWith("配置验证失败", result.Message);

            // A config that is not JSON also fails, and neither failed connect leaves the service
            // connected.
            Assert.False((await client.ConnectAsync("{ not json")).Success);
            Assert.False((await client.GetStatusAsync()).IsConnected);
        });

        [Fact]
        public async Task NoServiceListeningTimesOut()
        {
            // No stub is started here, so nothing answers on the pipe and the client must return
            // its timeout message instead of throwing.
            var result = await new VpnClient().GetStatusAsync();

            Assert.False(result.Success);
            Assert.Equal("连接VPN服务超时，请确保服务已启动", result.Message);
        }
    }
}
