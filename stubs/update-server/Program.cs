// Stand-in for the vendor's update server: serves a folder (first argument) on 127.0.0.1 at a
// port (second argument, 8080 when left out) until the process is stopped (Ctrl+C).
using System;
using System.Threading;

namespace UpdateServerStub;

internal static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
        using var server = new UpdateServer(args[0], port);
        Console.WriteLine($"Serving {args[0]} at http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }
}
