// Starts the stand-in for the filesystem web service: dotnet run --project stubs/Fsws -- ROOT PORT
using System;
using System.Globalization;
using System.Threading;

namespace Fsws
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[1], CultureInfo.InvariantCulture);
            new FswsServer(args[0], port).Start();
            Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + port + "/fsws/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
