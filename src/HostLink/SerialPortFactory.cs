/*
 * Owns one serial port shared by the whole process and exchanges text frames with the PLC over it.
 * Read and Write build a command from "@", the station number, a two-letter command, a four-digit
 * decimal address and the data, and FCS appends a checksum, "*" and a carriage return. They then
 * poll ReadExisting until a piece ending in a carriage return arrives or the reply timeout passes.
 * Characters 5 and 6 of the reply are its return code, taken by GetReturnCode, and Read also
 * decodes four characters per word from character 7 on. Both lock this object.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace Zenrolor.Equip.OMRON.HostLink
{
    /// <summary>
    /// 串口通讯
    /// </summary>
    public class SerialPortFactory
    {
        /// <summary>
        /// Created by the first GetInstance call; nothing shown replaces it or changes its port
        /// settings afterwards.
        /// </summary>
        private static SerialPortFactory _instance;
        private SerialPort _mainSerialPort;
        private string _stationNum = "00", _portName = "COM1";
        private int _baudRate = 9600, _dataBits = 7, _buffSize = 1024;
        /// <summary>
        /// How long Read and Write wait for the end of a reply, in milliseconds.
        /// </summary>
        private int _replyTimeout = 3000;
        private Parity _parity = Parity.Even;
        private StopBits _stopBits = StopBits.Two;
        /// <summary>
        /// Collects reply pieces during one Read or Write and is reset to empty before each
        /// returns; _lastRecivedMsg keeps the final reply text for parsing.
        /// </summary>
        private string _recivedResultMsg = string.Empty;
        private string _lastRecivedMsg = string.Empty;

        /// <summary>
        /// Applies the settings to a new SerialPort that stays closed; Equip.Open opens it.
        /// </summary>
        private SerialPortFactory(string stationNum, string portName, int baudRate, string parity, int dataBits, string stopBits, int buffSize)
        {
            _stationNum = stationNum;
            _portName = portName;
            _baudRate = baudRate;
            _parity = ConvertToParity(parity);
            _dataBits = dataBits;
            _stopBits = ConvertToStopBits(stopBits);
            _buffSize = buffSize;

            _mainSerialPort = new SerialPort();
            _mainSerialPort.PortName = _portName;
            _mainSerialPort.BaudRate = _baudRate;
            _mainSerialPort.Parity = _parity;
            _mainSerialPort.DataBits = _dataBits;
            // The SerialPort setter rejects StopBits.None with ArgumentOutOfRangeException, so
            // construction fails unless the text gave one of the accepted values.
            _mainSerialPort.StopBits = _stopBits;
            _mainSerialPort.ReadBufferSize = _buffSize;
            _mainSerialPort.WriteBufferSize = _buffSize;
            // Replies are read by polling ReadExisting in Read and Write, not through events.
            _mainSerialPort.ReceivedBytesThreshold = 1;
            _mainSerialPort.Handshake = Handshake.None;
        }

        /// <summary>
        /// 获取串口实例
        /// </summary>
        /// <param name="stationNum">节点</param>
        /// <param name="portName">COM端口</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="parity">None/Odd/Even/Mark/Space</param>
        /// <param name="dataBits">8/7</param>
        /// <param name="stopBits">None/1/1.5/2</param>
        /// <param name="buffSize">缓存大小</param>
        /// <returns></returns>
        public static SerialPortFactory GetInstance(string stationNum, string portName, int baudRate, string parity, int dataBits, string stopBits, int buffSize)
        {
            // The arguments are used only when no instance exists; later calls get the existing
            // one whatever they pass.
            if (_instance == null)
            {
                _instance = new SerialPortFactory(stationNum, portName, baudRate, parity, dataBits, stopBits, buffSize);
            }

            return _instance;
        }

        /// <summary>
        /// 主串口
        /// </summary>
        public SerialPort MainSerialPort
        {
            get { return _mainSerialPort; }
        }

        /// <summary>
        /// 返回当前接收的结果值
        /// </summary>
        public string RecivedResultMsg
        {
            // Read and Write empty it before returning, so between calls it holds an empty string.
            get
            {
                return _recivedResultMsg;
            }
        }

        /// <summary>
        /// 指定块读取
        /// </summary>
        /// <param name="block">块</param>
        /// <param name="start">偏移量</param>
        /// <param name="len">大小限制</param>
        /// <param name="buff">返回值</param>
        /// <returns>返回状态值</returns>
        public string Read(int block, int start, int len, out int[] buff)
        {
            lock (this)
            {
                if (_mainSerialPort.IsOpen)
                {
                    _mainSerialPort.DiscardOutBuffer();
                    // start becomes the absolute address, while block keeps its value for the
                    // hex-or-decimal choice below.
                    start = block + start;
                    // Example: station "00", block 100, start 5 and len 10 give "@00RD01050010"
                    // before FCS. FillZero keeps values longer than four digits whole.
                    string tmpStr = string.Format("@{0}RD{1}", _stationNum, FillZero(start.ToString(), 4));
                    tmpStr += FillZero(len.ToString(), 4);
                    _mainSerialPort.Write(FCS(tmpStr));
                    DateTime deadline = DateTime.Now.AddMilliseconds(_replyTimeout);
                    System.Threading.Thread.Sleep(2);
                    string inputMsg;
                    inputMsg = _mainSerialPort.ReadExisting();
                    _mainSerialPort.DiscardOutBuffer();
                    _recivedResultMsg += inputMsg;
                    // Polls until the most recent piece received ends with a carriage return. Only
                    // that latest piece is checked, not the accumulated text. With no such piece
                    // by the deadline, what came is dropped and the call fails.
                    while (string.IsNullOrEmpty(inputMsg) || inputMsg.Substring(inputMsg.Length - 1, 1) != "\r")
                    {
                        if (DateTime.Now > deadline)
                        {
                            _recivedResultMsg = string.Empty;
                            break;
                        }
                        inputMsg = _mainSerialPort.ReadExisting();
                        _recivedResultMsg += inputMsg;
                        _mainSerialPort.DiscardOutBuffer();
                        System.Threading.Thread.Sleep(2);
                    }
                    _lastRecivedMsg = _recivedResultMsg;
                    _recivedResultMsg = string.Empty;
                    // _recivedResultMsg has just been cleared, so this test passes exactly when
                    // reply text was kept. After a timeout it is empty, and the call returns an
                    // empty code with a one-element buff.
                    if (string.IsNullOrEmpty(_recivedResultMsg) && !string.IsNullOrEmpty(_lastRecivedMsg))
                    {
                        buff = new int[len];
                        for (int i = 0; i < len; i++)
                        {
                            // Data starts at character 7 with 4 characters per word; word 2, for
                            // example, is characters 15 to 18. The FCS, "*" and CR follow the data. A
                            // short reply stops the loop and leaves the remaining words at 0.
                            if (_lastRecivedMsg.Length < 7 + i * 4 + 8)
                            {
                                break;
                            }

                            string hexStr = ToDEC(_lastRecivedMsg.Substring(7 + i * 4, 4));
                            buff[i] = 0;
                            // Only blocks 3016 to 3023 and 3005 decode the four characters as hex;
                            // all others parse them as decimal. "0012" gives 18 in the hex case
                            // and 12 otherwise, "00A1" parses to 0 in the decimal case, and
                            // non-hex text makes HEX2DEC throw.
                            if ((block >= 3016 && block <= 3023) || block == 3005)
                            {
                                int.TryParse(HEX2DEC(hexStr), out buff[i]);
                            }
                            else
                            {
                                int.TryParse(hexStr, out buff[i]);
                            }
                        }
                        // The code is taken even when some words were missing; a reply shorter
                        // than 7 characters gives an empty code.
                        string returnCode = GetReturnCode(_lastRecivedMsg);
                        return returnCode;
                    }
                    else
                    {
                        buff = new int[1];
                        return string.Empty;
                    }
                }
                else
                {
                    buff = new int[1];
                    return "COM is Not Open!";
                }
            }
        }

        /// <summary>
        /// 指定块写入
        /// </summary>
        /// <param name="block">块</param>
        /// <param name="start">偏移量</param>
        /// <param name="buff">写入值</param>
        /// <returns>返回状态值</returns>
        public string Write(int block, int start, int[] buff)
        {
            lock (this)
            {
                if (_mainSerialPort.IsOpen)
                {
                    _mainSerialPort.DiscardOutBuffer();
                    start = block + start;
                    // Example: station "00", block 100, start 5 and values 25 and 7 give
                    // "@00WD010500250007" before FCS.
                    string tmpStr = string.Format("@{0}WD{1}", _stationNum, FillZero(start.ToString(), 4));
                    for (int i = 0; i < buff.Length; i++)
                    {
                        // Each value becomes its decimal text padded to four digits, so 12345 is
                        // sent as five digits.
                        tmpStr += DectoBCD(buff[i].ToString());
                    }
                    _mainSerialPort.Write(FCS(tmpStr));
                    DateTime deadline = DateTime.Now.AddMilliseconds(_replyTimeout);
                    System.Threading.Thread.Sleep(2);
                    string inputMsg;
                    inputMsg = _mainSerialPort.ReadExisting();
                    _mainSerialPort.DiscardOutBuffer();
                    _recivedResultMsg += inputMsg;
                    // Same polling as Read, with a 1 ms pause. A timeout leaves the reply empty,
                    // so the returned code is empty.
                    while (string.IsNullOrEmpty(inputMsg) || inputMsg.Substring(inputMsg.Length - 1, 1) != "\r")
                    {
                        if (DateTime.Now > deadline)
                        {
                            _recivedResultMsg = string.Empty;
                            break;
                        }
                        inputMsg = _mainSerialPort.ReadExisting();
                        _recivedResultMsg += inputMsg;
                        _mainSerialPort.DiscardOutBuffer();
                        System.Threading.Thread.Sleep(1);
                    }
                    _lastRecivedMsg = _recivedResultMsg;
                    _recivedResultMsg = string.Empty;
                    string returnCode = GetReturnCode(_lastRecivedMsg);
                    return returnCode;
                }
                else
                {
                    return "COM is Not Open!";
                }
            }
        }

        /// <summary>
        /// 获取返回码
        /// </summary>
        /// <param name="responseStr">返回话语</param>
        public string GetReturnCode(string responseStr)
        {
            // Characters 5 and 6 follow "@", the two-digit station and the two-letter command, so
            // a reply starting "@00RD00" gives "00".
            if (!string.IsNullOrEmpty(responseStr) && responseStr.Length >= 7)
            {
                string returnCode = responseStr.Substring(5, 2);
                return returnCode;
            }
            return string.Empty;
        }

        /// <summary>
        /// 填充0
        /// </summary>
        /// <param name="CharTxt">字符串</param>
        /// <param name="CharLen">长度</param>
        /// <returns>填充后的字符串</returns>
        public string FillZero(string CharTxt, int CharLen)
        {
            // Pads on the left to CharLen, so "105" with 4 gives "0105"; longer text is returned
            // unchanged.
            if (CharTxt.Length < CharLen)
            {
                StringBuilder outSbr = new StringBuilder();
                for (int i = 0; i < CharLen - CharTxt.Length; i++)
                {
                    outSbr.Append("0");
                }
                outSbr.Append(CharTxt);
                return outSbr.ToString();
            }
            else
            {
                return CharTxt;
            }
        }

        /// <summary>
        /// 组合格式码
        /// </summary>
        /// <param name="Str"></param>
        public string FCS(string Str)
        {
            // XORs every character code, including the leading "@", and appends the result as two
            // uppercase hex digits, then "*" and a carriage return. For "AB", 0x41 ^ 0x42 = 0x03,
            // giving "AB03*" plus CR.
            Char[] c = Str.ToCharArray();
            int x = 0;
            foreach (char ch in c)
            {
                x = x ^ Convert.ToInt16(ch);
            }
            string txstr = string.Format("{0:X2}", x);
            return Str + txstr + "*" + Convert.ToChar(13);
        }

        //10进制转换为16进制
        public string DEC2HEX(string ox)
        {
            // Formats an unsigned decimal as at least four uppercase hex digits, so 255 gives
            // "00FF". Text that isn't a uint, such as "-1", is returned unchanged.
            uint tempx = 0;
            if (uint.TryParse(ox, out tempx))
            {
                string tempstr = string.Format("{0:X4}", tempx);
                return tempstr;
            }
            else
            {
                return ox;
            }
        }

        //16进制转换为10进制
        public string HEX2DEC(string ox)
        {
            // Parses hex text to its decimal form, so "00FF" gives "255"; non-hex text throws
            // FormatException.
            return Convert.ToUInt32(ox, 16).ToString();
        }

        /// <summary>
        /// Matching is case-sensitive, and unrecognized text falls back to Parity.None.
        /// </summary>
        private Parity ConvertToParity(string strParity)
        {
            Parity parity = Parity.None;
            switch (strParity)
            {
                case "None":
                    parity = Parity.None;
                    break;

                case "Odd":
                    parity = Parity.Odd;
                    break;

                case "Even":
                    parity = Parity.Even;
                    break;

                case "Mark":
                    parity = Parity.Mark;
                    break;

                case "Space":
                    parity = Parity.Space;
                    break;

                default:
                    parity = Parity.None;
                    break;
            }
            return parity;
        }

        /// <summary>
        /// Only "1", "1.5" and "2" give a value the constructor's SerialPort accepts; "None" and
        /// any other text give StopBits.None.
        /// </summary>
        private StopBits ConvertToStopBits(string strStopBits)
        {
            StopBits stopBits = StopBits.None;
            switch (strStopBits)
            {
                case "None":
                    stopBits = StopBits.None;
                    break;

                case "1":
                    stopBits = StopBits.One;
                    break;

                case "1.5":
                    stopBits = StopBits.OnePointFive;
                    break;

                case "2":
                    stopBits = StopBits.Two;
                    break;

                default:
                    stopBits = StopBits.None;
                    break;
            }
            return stopBits;
        }

        /// <summary>
        /// Pads the text to four characters with leading zeros, so "7" gives "0007"; longer text is
        /// unchanged.
        /// </summary>
        private string DectoBCD(string Dec)
        {
            return Dec.PadLeft(4, '0');
        }

        //16位二进制值的分解
        public int[] ParseBinaryValue(int x, int len)
        {
            // Writes the low len bits of x, most significant first: x = 5 and len 4 give [0, 1, 0,
            // 1]. Higher bits are dropped.
            int[] arr = new int[len];
            int tmp = 1;

            for (int i = len - 1; i >= 0; i--)
            {
                arr[i] = ((x & tmp) == 0) ? 0 : 1;
                tmp <<= 1;
            }
            return arr;
        }
        public object[] GetValues(string valvestates)
        {
            // Parses a string of 0s and 1s as base 2 into a one-element array, so "0101" gives 5,
            // the reverse of ParseBinaryValue once its digits are joined.
            return new object[] { Convert.ToInt32(valvestates, 2) };
        }

        public string ToDEC(string ox)
        {
            // Returns its argument unchanged; Read passes each four-character word through it.
            return ox;
        }
    }
}
