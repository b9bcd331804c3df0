// Does the equipment framework's part for one driver: creates its Equip, sets Name (FINS) and
// Main.ConnType, calls Open, then one Read or Write, prints the results and State, and calls Close.
using System;
using System.Linq;
using Zenrolor.Equips;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            BaseEquip equip;
            int next;
            if (args.Length >= 6 && args[0] == "fins")
            {
                equip = new Zenrolor.Equip.OMRON.FINS.GroupNet.Equip();
                equip.Name = args[2];
                // IPList lists names with their addresses, and Name picks the entry the driver
                // connects to.
                equip.Main = new EquipMain { ConnType = new Zenrolor.Equips.Connection.GroupNet.ConnType { IPList = args[1] } };
                next = 3;
            }
            else if (args.Length >= 5 && args[0] == "hostlink" && args[1].Split(',').Length == 7)
            {
                // StationNum, PortName, BaudRate, Parity, DataBits, StopBits, BuffSize
                string[] s = args[1].Split(',');
                equip = new Zenrolor.Equip.OMRON.HostLink.COM.Equip();
                // int.Parse throws for a non-numeric baud rate, data bits or buffer size, so bad
                // numbers end the run before Open is called.
                equip.Main = new EquipMain
                {
                    ConnType = new Zenrolor.Equips.Connection.COM.ConnType
                    {
                        StationNum = s[0],
                        PortName = s[1],
                        BaudRate = int.Parse(s[2]),
                        Parity = s[3],
                        DataBits = int.Parse(s[4]),
                        StopBits = s[5],
                        BuffSize = int.Parse(s[6])
                    }
                };
                // No Name argument here, so the job sits at index 2, one earlier than for fins.
                next = 2;
            }
            else
            {
                Console.Error.WriteLine("usage: example fins \"<IPList>\" <Name> read <block> <start> <len>");
                Console.Error.WriteLine("       example fins \"<IPList>\" <Name> write <block> <start> <value>...");
                Console.Error.WriteLine("       example hostlink \"<StationNum>,<PortName>,<BaudRate>,<Parity>,<DataBits>,<StopBits>,<BuffSize>\" read|write ...");
                // Exit code 2 marks a usage error; 0 is returned whatever the job's result.
                return 2;
            }

            string job = args[next];
            string block = args[next + 1];
            int start = int.Parse(args[next + 2]);
            Console.WriteLine("Open: " + equip.Open());
            if (job == "read")
            {
                object[] buff;
                // The block goes to Read as text but to Write as an int, so a non-numeric block
                // throws only on the write path.
                bool result = equip.Read(block, start, int.Parse(args[next + 3]), out buff);
                Console.WriteLine("Read: " + result + " " + string.Join(" ", buff));
            }
            else
            {
                // Every argument after start becomes one value and is passed on as a string, not a
                // number.
                object[] values = args.Skip(next + 3).Cast<object>().ToArray();
                Console.WriteLine("Write: " + equip.Write(int.Parse(block), start, values));
            }
            Console.WriteLine("State: " + equip.State);
            // Open's result is only printed: the job and Close run even when it returned false.
            equip.Close();
            return 0;
        }
    }
}
