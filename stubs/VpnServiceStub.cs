// Stand-in for the local VPN background service that owns the pipe TELDALIOServicePipe. It reads
// one JSON command per connection, checks the sing-box config of a connect and remembers to which
// server it is connected. It starts no VPN core and touches no network device.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELDALIO.Stubs
{
    public class VpnServiceStub
    {
        private const string PipeName = "TELDALIOServicePipe";
        private readonly CancellationTokenSource _stop = new();
        private readonly object _lock = new();
        // "server:port" of the current connection, null when not connected
        private string? _server;

        public void Start() => _ = Task.Run(ServeAsync);

        public void Stop() => _stop.Cancel();

        private async Task ServeAsync()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }
                _ = Task.Run(() => Serve(pipe));
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    // The client sends nothing more until it has the reply: read only until the
                    // bytes received so far hold one whole JSON object, however many reads it takes.
                    var received = new MemoryStream();
                    var buffer = new byte[4096];
                    JObject? command = null;
                    while (command == null)
                    {
                        var count = pipe.Read(buffer, 0, buffer.Length);
                        if (count == 0)
                            throw new EndOfStreamException("pipe closed before a whole command arrived");
                        received.Write(buffer, 0, count);
                        try
                        {
                            command = JObject.Parse(Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length));
                        }
                        catch (JsonReaderException)
                        {
                            // not all of it yet
                        }
                    }
                    var reply = JsonConvert.SerializeObject(Execute(command));
                    Console.WriteLine($"service: {command["action"]} -> {reply}");
                    pipe.Write(Encoding.UTF8.GetBytes(reply));
                    pipe.Flush();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"service: {ex.Message}");
                }
            }
        }

        private object Execute(JObject command)
        {
            lock (_lock)
            {
                var action = (string?)command["action"];
                switch (action)
                {
                    case "connect":
                        JObject config;
                        try
                        {
                            config = JObject.Parse((string?)command["config"] ?? "");
                        }
                        catch (Exception ex)
                        {
                            return Reply(false, $"配置验证失败: {ex.Message}");
                        }
                        var proxy = (config["outbounds"] as JArray)?.OfType<JObject>()
                            .FirstOrDefault(o => (string?)o["tag"] == "proxy");
                        if (proxy?["server"] == null || proxy["server_port"] == null)
                            return Reply(false, "配置验证失败: 缺少 proxy 出站的 server 或 server_port");
                        _server = $"{proxy["server"]}:{proxy["server_port"]}";
                        return Reply(true, $"已连接 {_server}");
                    case "status":
                        return Reply(true, _server == null ? "未连接" : $"已连接 {_server}");
                    case "disconnect":
                        _server = null;
                        return Reply(true, "已断开");
                    default:
                        return Reply(false, $"未知命令: {action}");
                }
            }
        }

        private object Reply(bool success, string message) => new { success, message, isConnected = _server != null };
    }
}
