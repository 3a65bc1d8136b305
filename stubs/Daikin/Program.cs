/*
 * Stand-in for the air-conditioning units and their cloud, as a console program: starts what the
 * arguments name on 127.0.0.1, prints what it serves and runs until standard input closes or
 * Ctrl+C.
 */
using System;
using System.Threading;

namespace Daikin.StandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            StandIn standIn;
            try
            {
                standIn = StandIn.Start(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                if (e is ArgumentException) Console.Error.WriteLine(StandIn.cUsage);
                return 2;
            }

            using (standIn)
            using (var done = new ManualResetEventSlim())
            {
                foreach (string line in standIn.Serving) Console.WriteLine(line);
                Console.WriteLine("until standard input closes or Ctrl+C");
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; done.Set(); };
                new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
                done.Wait();
            }
            return 0;
        }
    }
}
