// Stand-in for the client's backend, which can't be had here: the mirror list (/baseurl.json),
// the health check and the /api/v1/client/* calls, served from backend.json on 127.0.0.1 only.
// It keeps the device and crash reports it receives, so that a test can read them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELDALIO.Stubs
{
    public class BackendServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;

        public string BaseUrl { get; }
        public ConcurrentQueue<(string? DeviceId, string Body)> DeviceReports { get; } = new();
        public ConcurrentQueue<(string? DeviceId, string Body)> CrashReports { get; } = new();

        public BackendServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            _data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend.json")));
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public void Stop() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var deviceId = request.Headers["X-Device-ID"];
            object? reply = request.Url!.AbsolutePath switch
            {
                "/baseurl.json" => new { code = 200, data = BaseUrl },
                "/api/v1/health" => new { code = 0, message = "ok" },
                "/api/v1/client/config" => Ok(new JObject { ["nodes_version"] = _data["nodes_version"], ["regions"] = _data["regions"] }),
                "/api/v1/client/ads" => Ok(_data["ads"]),
                "/api/v1/client/check-update" => Ok(CheckUpdate(request.Headers["X-App-Version"])),
                "/api/v1/client/app-config" => Ok(_data["app_config"]),
                "/api/v1/client/report-device" => Keep(DeviceReports, deviceId, body),
                "/api/v1/client/crash-report" => Keep(CrashReports, deviceId, body),
                _ => null
            };
            Console.WriteLine($"backend: {request.HttpMethod} {request.Url.PathAndQuery} X-Device-ID={deviceId} {body}");

            if (reply == null)
            {
                context.Response.StatusCode = 404;
                reply = new { code = 404, message = "not found" };
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private static object Ok(JToken? data) => new { code = 0, data, message = "ok" };

        private static object Keep(ConcurrentQueue<(string?, string)> reports, string? deviceId, string body)
        {
            reports.Enqueue((deviceId, body));
            return new { code = 0, message = "ok" };
        }

        private JObject CheckUpdate(string? appVersion)
        {
            var update = (JObject)_data["update"]!.DeepClone();
            update["need_update"] = Version.TryParse(appVersion, out var current)
                && current < Version.Parse((string)update["latest_version"]!);
            return update;
        }
    }
}
