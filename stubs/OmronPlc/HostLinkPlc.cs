// Stand-in for an OMRON PLC's HostLink serial port: RD and WD of the DM area over one word array
// kept for the life of the process, on a serial line such as one end of a socat pty pair.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace OmronPlc
{
    /// <summary>
    /// Answers every HostLink frame that arrives on one serial port.
    /// </summary>
    public class HostLinkPlc
    {
        /// <summary>
        /// The DM area, word 0 upwards.
        /// </summary>
        public readonly ushort[] Words = new ushort[10000];

        private readonly SerialPort _port;

        public HostLinkPlc(string portName)
        {
            // A pty carries no parity or 7-bit frame, and glibc refuses to set them again on one
            // whose settings are unchanged, so the port keeps SerialPort's defaults.
            _port = new SerialPort(portName);
        }

        /// <summary>
        /// Opens the port and serves it on a thread of its own.
        /// </summary>
        public void Start()
        {
            _port.Open();
            // Switched on, it hears nothing that was sent while it was off.
            _port.DiscardInBuffer();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        _port.Write(Answer(_port.ReadTo("\r")));
                    }
                }
                catch (Exception)
                {
                    // The port was closed.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _port.Close();
        }

        /// <summary>
        /// The reply to one frame (read up to its CR): "@", station, command, end code, data, FCS, "*", CR.
        /// </summary>
        private string Answer(string frame)
        {
            string station = frame.Length >= 5 ? frame.Substring(1, 2) : "00";
            string command = frame.Length >= 5 ? frame.Substring(3, 2) : "??";
            if (frame.Length < 8 || frame[frame.Length - 1] != '*')
            {
                return Reply(station, command, "14", "");
            }
            string body = frame.Substring(0, frame.Length - 3);
            if (Fcs(body) != frame.Substring(frame.Length - 3, 2))
            {
                return Reply(station, command, "13", "");
            }
            if (command != "RD" && command != "WD")
            {
                return Reply(station, command, "16", "");
            }
            int address;
            if (body.Length < 9 || !int.TryParse(body.Substring(5, 4), out address))
            {
                return Reply(station, command, "14", "");
            }
            StringBuilder data = new StringBuilder();
            lock (Words)
            {
                if (command == "RD")
                {
                    int count;
                    if (body.Length != 13 || !int.TryParse(body.Substring(9, 4), out count))
                    {
                        return Reply(station, command, "14", "");
                    }
                    if (address + count > Words.Length)
                    {
                        return Reply(station, command, "04", "");
                    }
                    for (int i = 0; i < count; i++)
                    {
                        data.Append(Words[address + i].ToString("X4"));
                    }
                }
                else
                {
                    string words = body.Substring(9);
                    if (words.Length % 4 != 0)
                    {
                        return Reply(station, command, "14", "");
                    }
                    ushort[] values = new ushort[words.Length / 4];
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (!ushort.TryParse(words.Substring(i * 4, 4), NumberStyles.HexNumber, null, out values[i]))
                        {
                            return Reply(station, command, "14", "");
                        }
                    }
                    if (address + values.Length > Words.Length)
                    {
                        return Reply(station, command, "04", "");
                    }
                    values.CopyTo(Words, address);
                }
            }
            return Reply(station, command, "00", data.ToString());
        }

        private static string Reply(string station, string command, string endCode, string data)
        {
            string body = "@" + station + command + endCode + data;
            return body + Fcs(body) + "*\r";
        }

        /// <summary>
        /// The XOR of every character, as two hex digits.
        /// </summary>
        private static string Fcs(string text)
        {
            int x = 0;
            foreach (char c in text)
            {
                x ^= c;
            }
            return x.ToString("X2");
        }
    }
}
