// Stand-in for an OMRON PLC, the device that the drivers talk to: it serves FINS/TCP on port 9600
// of a loopback address and HostLink on a serial line (one end of a socat pty pair), over the DM
// area, until it is stopped.
using System;
using System.Net;
using System.Threading;

namespace OmronPlc
{
    public static class Program
    {
        /// <summary>
        /// --fins &lt;ip&gt; and --serial &lt;path&gt;, alone or together.
        /// </summary>
        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--fins")
                {
                    new FinsPlc(IPAddress.Parse(args[i + 1])).Start();
                }
                else if (args[i] == "--serial")
                {
                    new HostLinkPlc(args[i + 1]).Start();
                }
                else
                {
                    Console.Error.WriteLine("usage: OmronPlc [--fins <ip>] [--serial <path>]");
                    return 2;
                }
                Console.WriteLine("serving " + args[i] + " " + args[i + 1]);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
