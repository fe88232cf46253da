using System;
using System.Threading.Tasks;
using TELDALIO.Client.Services;
using TELDALIO.Stubs;
using Xunit;

namespace TELDALIO.Client.Tests
{
    /// <summary>VpnClient against the service stand-in on the pipe.</summary>
    public class VpnClientTests
    {
        private const string Config = @"{
  ""outbounds"": [
    { ""type"": ""vless"", ""tag"": ""proxy"", ""server"": ""127.0.0.1"", ""server_port"": 10102 },
    { ""type"": ""direct"", ""tag"": ""direct"" }
  ],
  ""route"": { ""final"": ""proxy"", ""padding"": """ + "PADDING" + @""" }
}";

        private static async Task WithService(Func<VpnClient, Task> calls)
        {
            var service = new VpnServiceStub();
            service.Start();
            try
            {
                await calls(new VpnClient());
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public Task ConnectStatusDisconnect() => WithService(async client =>
        {
            // A config of several kilobytes, as the client's own, arrives in pieces.
            var connect = await client.ConnectAsync(Config.Replace("PADDING", new string('x', 8000)));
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
            var result = await client.ConnectAsync(Config.Replace("\"server\": \"127.0.0.1\", ", ""));
            Assert.False(result.Success);
            Assert.StartsWith("配置验证失败", result.Message);

            Assert.False((await client.ConnectAsync("{ not json")).Success);
            Assert.False((await client.GetStatusAsync()).IsConnected);
        });

        [Fact]
        public async Task NoServiceListeningTimesOut()
        {
            var result = await new VpnClient().GetStatusAsync();

            Assert.False(result.Success);
            Assert.Equal("连接VPN服务超时，请确保服务已启动", result.Message);
        }
    }
}
