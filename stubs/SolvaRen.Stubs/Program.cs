// Stand-in launcher: serves the stand-ins on 127.0.0.1 until Enter is pressed.
// Usage: SolvaRen.Stubs.exe PORT [traces.json]
using System;
using System.IO;

namespace SolvaRen.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new StubServer(args.Length > 0 ? int.Parse(args[0]) : 8765);
            if (args.Length > 1)
            {
                server.Couriers.Load(File.ReadAllText(args[1]));
            }
            server.Start();
            Console.WriteLine("stand-ins on " + server.Url + " (service " + server.Url + "/api); Enter stops");
            Console.ReadLine();
            server.Stop();
        }
    }
}
