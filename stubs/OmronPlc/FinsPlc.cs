// Stand-in for an OMRON PLC's FINS/TCP service: the node-address handshake and memory area read
// and write of the DM area, over one word array kept for the life of the process.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OmronPlc
{
    /// <summary>
    /// Serves FINS/TCP on port 9600 of one address.
    /// </summary>
    public class FinsPlc
    {
        /// <summary>
        /// The DM area, word 0 upwards.
        /// </summary>
        public readonly ushort[] Words = new ushort[32768];

        private readonly TcpListener _listener;

        /// <summary>
        /// The PLC's own node: the last byte of its address.
        /// </summary>
        private readonly byte _node;

        public FinsPlc(IPAddress address)
        {
            _listener = new TcpListener(address, 9600);
            _node = address.GetAddressBytes()[3];
        }

        /// <summary>
        /// Listens, and serves each client on a thread of its own.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] head = new byte[8];
                    while (true)
                    {
                        // "FINS", then the length of what follows, which may come in several pieces.
                        stream.ReadExactly(head);
                        int length = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(4));
                        // Not a FINS/TCP frame (error 1), or a length out of range (error 2): say so and close.
                        int error = !head.AsSpan(0, 4).SequenceEqual("FINS"u8) ? 1 : length < 8 || length > 2048 ? 2 : 0;
                        if (error != 0)
                        {
                            stream.Write(Frame(Reply(3, error)));
                            return;
                        }
                        byte[] body = new byte[length];
                        stream.ReadExactly(body);
                        int command = BinaryPrimitives.ReadInt32BigEndian(body);
                        byte[] reply;
                        if (command == 0 && length >= 12)
                        {
                            // Node-address request: command 1, the client's node as sent, our node.
                            reply = Reply(1, 0);
                            Array.Resize(ref reply, 16);
                            body.AsSpan(8, 4).CopyTo(reply.AsSpan(8));
                            reply[15] = _node;
                        }
                        else if (command == 2 && length >= 26)
                        {
                            reply = Execute(body.AsSpan(8).ToArray());
                        }
                        else
                        {
                            // Command not supported: error 3, and close.
                            stream.Write(Frame(Reply(3, 3)));
                            return;
                        }
                        // The header and the rest go as two pieces, as they may arrive over a network.
                        byte[] frame = Frame(reply);
                        stream.Write(frame, 0, 8);
                        Thread.Sleep(20);
                        stream.Write(frame, 8, frame.Length - 8);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// The command and error code that start each reply.
        /// </summary>
        private static byte[] Reply(int command, int error)
        {
            byte[] reply = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(reply, command);
            BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(4), error);
            return reply;
        }

        /// <summary>
        /// Runs one FINS command; returns the reply's command, error code and FINS frame.
        /// </summary>
        private byte[] Execute(byte[] fins)
        {
            int mrc = fins[10], src = fins[11];
            int area = fins[12];
            int address = fins[13] << 8 | fins[14];
            int count = fins[16] << 8 | fins[17];
            ushort endCode = 0;
            byte[] data = new byte[0];
            lock (Words)
            {
                if (mrc != 0x01 || (src != 0x01 && src != 0x02))
                {
                    endCode = 0x0401;
                }
                else if (area != 0x82)
                {
                    endCode = 0x1101;
                }
                else if (address + count > Words.Length)
                {
                    endCode = 0x1103;
                }
                else if (src == 0x02 && fins.Length < 18 + count * 2)
                {
                    // Command too short.
                    endCode = 0x1002;
                }
                else if (src == 0x01)
                {
                    data = new byte[count * 2];
                    for (int i = 0; i < count; i++)
                    {
                        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), Words[address + i]);
                    }
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        Words[address + i] = BinaryPrimitives.ReadUInt16BigEndian(fins.AsSpan(18 + i * 2));
                    }
                }
            }
            byte[] reply = Reply(2, 0);
            Array.Resize(ref reply, 8 + 14 + data.Length);
            // ICF response, RSV, GCT, then the destination and source nodes swapped, the same SID.
            reply[8] = 0xC0;
            reply[10] = fins[2];
            Array.Copy(fins, 6, reply, 11, 3);
            Array.Copy(fins, 3, reply, 14, 3);
            reply[17] = fins[9];
            reply[18] = (byte)mrc;
            reply[19] = (byte)src;
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(20), endCode);
            data.CopyTo(reply, 22);
            return reply;
        }

        /// <summary>
        /// Puts "FINS" and the length in front of the body.
        /// </summary>
        private static byte[] Frame(byte[] body)
        {
            byte[] frame = new byte[8 + body.Length];
            "FINS"u8.CopyTo(frame);
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), body.Length);
            body.CopyTo(frame, 8);
            return frame;
        }
    }
}
