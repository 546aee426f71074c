// Console entry of the stand-in for the calendar services: CloudStandIn <data.json> <port> [ca.pem]; runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace Stubs.Cloud;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length is < 2 or > 3 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: CloudStandIn <data.json> <port (0: any free)> [ca.pem]");
            return 2;
        }
        using var cloud = CloudStandIn.Start(args[0], port, args.ElementAtOrDefault(2));
        Console.WriteLine($"proxy: http://127.0.0.1:{cloud.Port}" + (args.Length > 2 ? $"  CA: {Path.GetFullPath(args[2])}" : ""));
        using var stop = new ManualResetEventSlim();
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        return 0;
    }
}
