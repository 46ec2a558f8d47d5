using System;
using System.Threading;

namespace CoreHosts
{
    /// <summary>
    /// CoreHosts PORT BUCKETS_FOLDER [EMAIL_LINKED_TO_MFP ...]: serves until Ctrl-C.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CoreHosts PORT BUCKETS_FOLDER [EMAIL_LINKED_TO_MFP ...]");
                return 2;
            }

            using (var server = new CoreHostsServer(int.Parse(args[0]), args[1]))
            {
                for (var i = 2; i < args.Length; i++) server.Link(args[i]);
                Console.WriteLine("CoreHosts listening on " + server.Url);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
