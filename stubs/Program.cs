// Starts the two stand-ins of the hosts the client talks to: the backend on 127.0.0.1:PORT and
// the VPN background service on the pipe TELDALIOServicePipe. Usage: dotnet run --project stubs -- PORT
using System;
using System.Threading;
using System.Threading.Tasks;
using TELDALIO.Stubs;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs -- PORT");
    return 1;
}

var backend = new BackendServer(port);
backend.Start();
new VpnServiceStub().Start();
Console.WriteLine($"backend on {backend.BaseUrl}, VPN service on pipe TELDALIOServicePipe");
Console.WriteLine($"point the client at it with TELDALIO_OSS_URL={backend.BaseUrl}/baseurl.json");
await Task.Delay(Timeout.Infinite);
return 0;
