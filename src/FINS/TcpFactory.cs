/*
 * Talks to the PLC with frames over TCP. creatConn opens the socket, sends a fixed handshake frame
 * and keeps two node numbers from the 24-byte reply, and Read and Write put those numbers into
 * every command. Read and Write build each frame from hex strings through StringToBytes16, send it
 * with WriteData and check the reply that ReadData assembles using the length in its header. Each
 * frame carries a sequence byte that the reply must echo. creatConn must succeed before Read or
 * Write, since they use the stream and node numbers it sets; GetInstance returns a new object on
 * every call.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Zenrolor.Equip.OMRON.FINS
{
    public class TcpFactory
    {
        /// <summary>
        /// Both stay 0 until creatConn succeeds. client_node_no goes at offset 7 and server_node_no
        /// at offset 4 of each command header that Read and Write send.
        /// </summary>
        private byte client_node_no;
        private byte server_node_no;

        private TcpClient plc_Socket;
        private NetworkStream myNetworkStream;

        private string _stationPC = "12", _stationPLC = "13", _plcIP = string.Empty, _tcpPort = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="stationPC"></param>
        /// <param name="stationPLC"></param>
        /// <param name="PlcIP"></param>
        /// <param name="TcpPort"></param>
        private TcpFactory(string stationPC, string stationPLC, string PlcIP, string TcpPort)
        {
            _stationPC = stationPC;
            _stationPLC = stationPLC;
            _plcIP = PlcIP;
            _tcpPort = TcpPort;
        }

        /// <summary>
        /// 获取Tcp实例
        /// </summary>
        /// <param name="stationPC"></param>
        /// <param name="stationPLC"></param>
        /// <param name="PlcIP"></param>
        /// <param name="TcpPort"></param>
        /// <returns></returns>
        public static TcpFactory GetInstance(string stationPC, string stationPLC, string PlcIP, string TcpPort)
        {
            return new TcpFactory(stationPC, stationPLC, PlcIP, TcpPort);
        }

        /// <summary>
        /// The TcpClient from the latest creatConn; null before the first call.
        /// </summary>
        public TcpClient MainTCPSocket
        {
            get { return plc_Socket; }
        }

        /// <summary>
        /// Converts hex text two characters per byte. A trailing odd character is ignored, so "0A1"
        /// gives { 0x0A }, and a non-hex pair throws FormatException.
        /// </summary>
        private byte[] StringToBytes16(string source)
        {
            byte[] bytes = new byte[source.Length / 2];
            for (int i = 0, j = 0; (i < source.Length) && (j < source.Length / 2); i += 2, j++)
            {
                string t = source.Substring(i, 2);
                bytes[j] = Convert.ToByte(t, 16);
            }
            return bytes;
        }

        public bool creatConn()
        {
            bool result = true;
            //-- 建立Socket連線 --//
            string head0 = "46494E530000000C000000000000000000000001";
            byte[] comm = StringToBytes16(head0);
            try
            {
                // Each call creates a new TcpClient and stream, replacing the ones held before.
                plc_Socket = new TcpClient();
                // ReadData waits this long for a reply.
                plc_Socket.ReceiveTimeout = 3000;
                // _plcIP must be a literal address and _tcpPort a number. IPAddress.Parse and
                // int.Parse throw exceptions other than SocketException, so those reach the caller
                // instead of the catch below.
                plc_Socket.Connect(IPAddress.Parse(_plcIP), int.Parse(_tcpPort));
                myNetworkStream = plc_Socket.GetStream();
            }
            catch (SocketException ex)
            {
                ICSharpCode.Core.LoggingService.Error("PLC连接失败：" + ex.Message);
                plc_Socket.Close();
                result = false;
                return result;
            }
            //-- 透過傳送Head0校正server_node_no节点 -- //
            WriteData(comm);

            //-- 回傳值解析 --//
            byte[] recv = ReadData();
            // The reply must be exactly 24 bytes.
            if (recv.Length == 24)
            {
                // Bytes 8 to 15 of the reply must be 0,0,0,1,0,0,0,0, or the handshake fails. A
                // missing reply throws TimeoutException out of creatConn.
                if (recv[8] != 0x00 || recv[9] != 0x00 || recv[10] != 0x00 || recv[11] != 0x01 ||
                    recv[12] != 0x00 || recv[13] != 0x00 || recv[14] != 0x00 || recv[15] != 0x00
                    )
                    return false;
                // Kept for the command headers; see the fields above.
                client_node_no = recv[19];
                server_node_no = recv[23];
            }
            else
            {
                return false;
            }

            return result;
        }

        public bool Read(int block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                // Sequence byte: a random 1 to 99 is written as decimal text and parsed as hex, so
                // 42 becomes 0x42 (66) and 99 becomes 0x99 (153), which always fits a byte. It
                // sits at offset 9 of the 12-byte header, which is offset 25 of the frame after
                // the 16-byte prefix, and the reply must repeat it there.
                var rd = new Random((int)DateTime.Now.Ticks);
                int sindex = rd.Next(1, 100);
                // The length field 0x1A (26) counts the bytes after the first 8: the other 8 bytes
                // of this prefix, the 12-byte header and the 6-byte command.
                string tmpstr = "46494E530000001A";
                tmpstr += "0000000200000000";
                byte[] stcp = StringToBytes16(tmpstr);
                byte[] shead = new byte[] { 0x80, 0x00, 0x02, 0x00, server_node_no, 0x00, 0x00, client_node_no, 0x00, Convert.ToByte(sindex.ToString(), 16), 0x01, 0x01 };
                string tmpstr1 = "82";//数据内存area code                               
                // The address is block + start in four hex digits, so block 100 and start 5 give
                // "0069". The count follows the "00" byte, with 50 words giving "0032".
                tmpstr1 += Convert.ToString(block + start, 16).PadLeft(4, '0');//起始地址；16进制
                tmpstr1 += "00";
                tmpstr1 += Convert.ToString(len, 16).PadLeft(4, '0');
                byte[] stcpcomm = StringToBytes16(tmpstr1);

                WriteData(Combin(stcp, shead, stcpcomm));
                // A reply shorter than 30 bytes makes the checks below throw
                // IndexOutOfRangeException; a missing reply throws TimeoutException. The caller's
                // catch turns both into failure.
                byte[] rtcp = ReadData();
                buff = new object[len];
                // Besides bytes 8 to 15, offsets 26 to 29 must be 1,1,0,0 and offset 25 must hold
                // the sequence byte. Any mismatch returns false with buff still full of nulls.
                if (rtcp[8] != 0x00 || rtcp[9] != 0x00 || rtcp[10] != 0x00 || rtcp[11] != 0x02 || rtcp[12] != 0x00 || rtcp[13] != 0x00 || rtcp[14] != 0x00 || rtcp[15] != 0x00
                    || rtcp[26] != 0x01 || rtcp[27] != 0x01 || rtcp[28] != 0x00 || rtcp[29] != 0x00 || rtcp[25] != Convert.ToByte(sindex.ToString(), 16)
                    )
                    return false;

                // k counts up from 0 while i counts down from len, so buff[0] comes from the first
                // pair of the final len*2 bytes.
                int k = 0;
                for (int i = len; i > 0; i--)
                {
                    // Takes the last len*2 bytes. Each pair is written as hex and parsed as hex,
                    // so 0x12,0x34 gives 0x1234.
                    buff[k] = Convert.ToInt32(rtcp[rtcp.Length - i * 2].ToString("X2") + rtcp[rtcp.Length - i * 2 + 1].ToString("X2"), 16);
                    k++;
                }
                return true;
            }
        }

        /// <summary>
        /// Concatenates the three arrays in order; Read's 16-, 12- and 6-byte parts give a 34-byte
        /// frame.
        /// </summary>
        private byte[] Combin(byte[] header, byte[] comm, byte[] value)
        {
            int len = header.Length + comm.Length + value.Length;
            byte[] all = new byte[len];
            int t = 0;
            for (int i = 0; i < header.Length; i++)
            {
                all[t] = header[i];
                t++;
            }
            for (int i = 0; i < comm.Length; i++)
            {
                all[t] = comm[i];
                t++;
            }
            for (int i = 0; i < value.Length; i++)
            {
                all[t] = value[i];
                t++;
            }
            return all;
        }

        public bool Write(int block, int start, int[] buff)
        {
            int datanum = buff.Length;
            // Same prefix and header layout as Read, but the header ends in 1,2 instead of 1,1,
            // and one two-byte word per value follows the address and count.
            string tmpstr = "46494E53";
            // The length field is 2*datanum+1+25 bytes in four bytes; one word gives "0000001c".
            tmpstr += Convert.ToString(2 * datanum + 1 + 25, 16).PadLeft(8, '0');
            tmpstr += "0000000200000000";
            byte[] stcp = StringToBytes16(tmpstr);
            var rd = new Random((int)DateTime.Now.Ticks);
            // Same sequence-byte scheme as Read; the reply must echo it at offset 25.
            int sindex = rd.Next(1, 100);
            byte[] shead = new byte[] {
                        0x80,0x00,0x02,0x00,server_node_no,0x00,0x00,client_node_no,
                        0x00,Convert.ToByte(sindex.ToString(),16),0x01,0x02
                    };
            string tmpstr1 = "82";//数据内存area code                               

            tmpstr1 += Convert.ToString(block + start, 16).PadLeft(4, '0');//起始地址；16进制
            tmpstr1 += "00";
            tmpstr1 += Convert.ToString(datanum, 16).PadLeft(4, '0');
            for (int i = 0; i < buff.Length; i++)
            {
                if ("System.Int64".Equals(buff[i].GetType().ToString()))
                {
                    tmpstr1 += Convert.ToString((long)buff[i], 16).PadLeft(8, '0').Substring(4, 4);
                    tmpstr1 += Convert.ToString((long)buff[i], 16).PadLeft(8, '0').Substring(0, 4);
                }
                else
                {
                    // A negative value goes as its 16-bit two's complement; -1 gives "ffff".
                    tmpstr1 += Convert.ToString((ushort)buff[i], 16).PadLeft(4, '0');
                }
            }
            byte[] stcpcomm = StringToBytes16(tmpstr1);

            // The three parts go out as separate writes, each followed by WriteData's 10 ms pause,
            // instead of as one combined buffer as in Read.
            WriteData(stcp);
            WriteData(shead);
            WriteData(stcpcomm);

            //-- 解析回传结果 --//
            byte[] rtcp = ReadData();
            // Same checks as Read, except that offset 27 must be 2. On failure, bytes 8 to 11 are
            // logged as decimal numbers joined without separators.
            if (rtcp[8] != 0x00 || rtcp[9] != 0x00 || rtcp[10] != 0x00 || rtcp[11] != 0x02 || rtcp[12] != 0x00 || rtcp[13] != 0x00 || rtcp[14] != 0x00 || rtcp[15] != 0x00
                    || rtcp[26] != 0x01 || rtcp[27] != 0x02 || rtcp[28] != 0x00 || rtcp[29] != 0x00 || rtcp[25] != Convert.ToByte(sindex.ToString(), 16)
                    )
            {
                ICSharpCode.Core.LoggingService.Error("PLC连接失败：" + rtcp[8].ToString() + rtcp[9].ToString() + rtcp[10].ToString() + rtcp[11].ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every send is flushed and then followed by a 10 ms pause.
        /// </summary>
        private void WriteData(byte[] myByte)
        {
            myNetworkStream.Write(myByte, 0, myByte.Length);
            myNetworkStream.Flush();
            System.Threading.Thread.Sleep(10);
        }

        private byte[] ReadData()
        {
            // Polls until some bytes arrive, for at most ReceiveTimeout, then reads the 8-byte
            // FINS/TCP header and the number of bytes its length field gives, which may come in
            // several pieces.
            int availLen = plc_Socket.Available;
            DateTime deadline = DateTime.Now.AddMilliseconds(plc_Socket.ReceiveTimeout);
            while (availLen == 0)
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("PLC未应答");
                }
                availLen = plc_Socket.Available;
                System.Threading.Thread.Sleep(10);
            }
            byte[] inputMsg = new byte[8];
            // ReadExactly blocks until all requested bytes arrive and throws if the stream ends
            // first.
            myNetworkStream.ReadExactly(inputMsg, 0, 8);
            // Bytes 4 to 7 form a big-endian count of the bytes after the header. A 24-byte
            // handshake reply carries 16, so availLen becomes 24 and 16 more bytes are read.
            availLen = 8 + (inputMsg[4] << 24 | inputMsg[5] << 16 | inputMsg[6] << 8 | inputMsg[7]);
            Array.Resize(ref inputMsg, availLen);
            myNetworkStream.ReadExactly(inputMsg, 8, availLen - 8);
            myNetworkStream.Flush();
            return inputMsg;
        }
    }
}
