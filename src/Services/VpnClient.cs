/*
 * Sends one JSON command per call to a local background service over the named pipe
 * TELDALIOServicePipe and returns its reply as a ServiceResult. Each public method builds a
 * ServiceCommand and hands it to SendCommandAsync. That method opens a new pipe connection, writes
 * the command, reads one reply and disposes the pipe. Timeouts and other exceptions are caught and
 * come back as Success = false with a message.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TELDALIO.Client.Services
{
    public class VpnClient
    {
        private const string PipeName = "TELDALIOServicePipe";
        /// <summary>
        /// This is in milliseconds and bounds only the wait for the pipe connection, not the write
        /// or the read.
        /// </summary>
        private const int Timeout = 10000;

        public async Task<ServiceResult> ConnectAsync(string config)
        {
            return await SendCommandAsync(new ServiceCommand { Action = "connect", Config = config });
        }

        public async Task<ServiceResult> DisconnectAsync()
        {
            return await SendCommandAsync(new ServiceCommand { Action = "disconnect" });
        }

        public async Task<ServiceResult> GetStatusAsync()
        {
            return await SendCommandAsync(new ServiceCommand { Action = "status" });
        }

        private async Task<ServiceResult> SendCommandAsync(ServiceCommand command)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // If no server accepts within the timeout, this throws TimeoutException, which is
                // handled below.
                await pipe.ConnectAsync(Timeout);

                if (!pipe.IsConnected)
                    return new ServiceResult { Success = false, Message = "无法连接到VPN服务，请确保服务已安装并运行" };

                // 发送命令
                var json = JsonConvert.SerializeObject(command);
                var data = Encoding.UTF8.GetBytes(json);
                await pipe.WriteAsync(data, 0, data.Length);
                await pipe.FlushAsync();

                // 读取响应
                var buffer = new byte[4096];
                // One read of at most 4096 bytes is taken as the whole reply.
                var bytesRead = await pipe.ReadAsync(buffer, 0, buffer.Length);
                var responseJson = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                var result = JsonConvert.DeserializeObject<ServiceResult>(responseJson);

                // A reply that deserializes to null still yields a failed result, so callers never
                // receive null.
                return result ?? new ServiceResult { Success = false, Message = "无效响应" };
            }
            catch (TimeoutException)
            {
                return new ServiceResult { Success = false, Message = "连接VPN服务超时，请确保服务已启动" };
            }
            catch (Exception ex)
            {
                return new ServiceResult { Success = false, Message = $"通信错误: {ex.Message}" };
            }
        }
    }

    public class ServiceCommand
    {
        [JsonProperty("action")]
        public string Action { get; set; } = string.Empty;

        [JsonProperty("config")]
        public string? Config { get; set; }
    }

    public class ServiceResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        [JsonProperty("isConnected")]
        public bool IsConnected { get; set; }
    }
}
