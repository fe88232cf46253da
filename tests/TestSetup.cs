using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share ConfigService.Instance, the TELDALIO_OSS_URL variable and the service pipe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELDALIO.Client.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh folder before any test
        /// touches ConfigService, so that no test reads or writes a real user's settings.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTemporaryAppData()
        {
            AppData = NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        }

        internal static string AppData { get; private set; } = null!;

        internal static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "teldalio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
