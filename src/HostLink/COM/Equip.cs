/*
 * Drives a PLC over a serial line through the shared SerialPortFactory, which turns word reads and
 * writes into text commands. Open fetches the factory, one process-wide instance built from the
 * first caller's settings, and opens its port if needed. Read splits requests into pieces of at
 * most 20 words and Write into pieces of at most 25. ReadByLen and WriteMax25 open the port for
 * each piece and turn any return code other than "00" into a logged message from GetErrInfo. Every
 * public operation locks this object, and Close shuts the shared port for all users of the
 * factory.
 */
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.COM;
using System;

namespace Zenrolor.Equip.OMRON.HostLink.COM
{
    /// <summary>
    /// 【硫化机】设备类
    /// </summary>
    public class Equip : BaseEquip
    {
        /// <summary>
        /// Set on every Open to the shared singleton, so every instance of this class ends up
        /// holding the same factory and port.
        /// </summary>
        private SerialPortFactory _serialPortFactory = null;

        private bool _isOpen = false;

        /// <summary>
        /// 获取欧姆龙工厂
        /// </summary>
        /// <returns></returns>
        private SerialPortFactory GetSerialPortFactory()
        {
            // These settings take effect only if no factory exists yet in the process. GetInstance
            // ignores them afterwards, so every equipment uses the first caller's port
            // configuration.
            ConnType ct = (ConnType)this.Main.ConnType;
            string stationNum = ct.StationNum;
            string portName = ct.PortName;
            int baudRate = ct.BaudRate;
            string parity = ct.Parity;
            int dataBits = ct.DataBits;
            string stopBits = ct.StopBits;

            int buffSize = ct.BuffSize;

            _serialPortFactory = SerialPortFactory.GetInstance(stationNum, portName, baudRate, parity, dataBits, stopBits, buffSize);

            return _serialPortFactory;
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <returns>true|false</returns>
        public override bool Open()
        {
            lock (this)
            {
                try
                {
                    _serialPortFactory = GetSerialPortFactory();
                    // Returns early if the shared port is open. The port may have been opened, or
                    // closed, by another Equip using the same factory.
                    if (_serialPortFactory.MainSerialPort.IsOpen)
                    {
                        return true;
                    }
                    this.State = false;
                    // SerialPort.Open throws when the port does not exist or is already held; the
                    // catch below then returns false.
                    _serialPortFactory.MainSerialPort.Open();

                    if (!_serialPortFactory.MainSerialPort.IsOpen)
                    {
                        ICSharpCode.Core.LoggingService.Warn("PLC连接失败：串口未打开失败!");

                        this.State = false;
                        return this.State;
                    }

                    this.State = true;
                    _isOpen = true;
                    return this.State;
                }
                catch (Exception ex)
                {
                    this.State = false;
                    _isOpen = false;
                    System.Console.WriteLine(ex.Message);
                    return this.State;
                }
            }
        }

        /// <summary>
        /// 读取硫化机设备
        /// </summary>
        /// <param name="block">数据块起始地址</param>
        /// <param name="start">相对数据块偏移量</param>
        /// <param name="len">读取长度</param>
        /// <param name="buff">值</param>
        /// <returns>true|false</returns>
        public override bool Read(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                buff = new object[len];
                try
                {
                    // More than 256 words fails before any I/O and returns a zero-filled buffer.
                    // Other failures leave unread slots null.
                    if (len > 256)
                    {
                        for (int i = 0; i < len; i++)
                            buff[i] = 0;
                        this.State = false;
                        return false;
                    }
                    // Example: len 45 gives n = 2 and m = 5, so pieces of 20, 20 and 5 words are
                    // read at start, start + 20 and start + 40, and each is copied to the same
                    // offset in buff.
                    int MAXLEN = 20;
                    int n = len / MAXLEN;
                    int m = len % (MAXLEN);
                    bool Result = true;

                    for (int i = 0; i < n; i++)
                    {
                        object[] buffs;
                        Result = ReadByLen(block, start + i * MAXLEN, MAXLEN, out buffs);
                        // The first failing piece ends the call. Earlier pieces stay in buff, but
                        // the result is false.
                        if (!Result)
                        {
                            this.State = Result;
                            return false;
                        }
                        for (int j = i * MAXLEN; j < (i + 1) * MAXLEN; j++)
                        {
                            buff[j] = buffs[j - i * MAXLEN];
                        }
                    }
                    if (m > 0)
                    {
                        object[] buffs;
                        Result = ReadByLen(block, start + n * MAXLEN, m, out buffs);

                        if (!Result)
                        {
                            this.State = Result;
                            return false;
                        }

                        for (int i = n * MAXLEN; i < n * MAXLEN + m; i++)
                        {
                            buff[i] = buffs[i - n * MAXLEN];
                        }
                    }
                    this.State = Result;
                    return Result;
                }
                catch (Exception ex)
                {
                    // A non-numeric block, or reply text that HEX2DEC cannot parse, throws into
                    // this catch.
                    ICSharpCode.Core.LoggingService.Error(string.Format("读取PLC（OMRON）设备失败-({0})!", ex.Message));
                    this.State = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// 读硫化数据
        /// </summary>
        /// <param name="block"></param>
        /// <param name="start"></param>
        /// <param name="len"></param>
        /// <param name="buff"></param>
        /// <returns></returns>
        private bool ReadByLen(string block, int start, int len, out object[] buff)
        {
            // Monitor locks are re-entrant, so taking this lock again while Read holds it does not
            // block.
            lock (this)
            {
                buff = new object[len];
                // Open also locks this object and returns at once while the shared port is open.
                if (!this.Open())
                {
                    return false;
                }

                int[] values;
                int blockId = Convert.ToInt32(block);
                string returnCode = _serialPortFactory.Read(blockId, start, len, out values);

                // A timeout yields an empty code and a closed port yields "COM is Not Open!"; both
                // get GetErrInfo's default message.
                if (returnCode != "00")
                {
                    string msg = GetErrInfo(returnCode);
                    ICSharpCode.Core.LoggingService.Warn("PLC读取失败：" + msg);
                    this.State = false;
                    return false;
                }
                this.State = true;

                // values has len entries here, because "00" can only come from the factory branch
                // that allocates int[len].
                for (int i = 0; i < len; i++)
                {
                    int tmp = values[i];
                    if (tmp > 65535)
                    {
                        tmp = 65535 - tmp;
                    }
                    buff[i] = tmp;
                }
                return true;
            }
        }

        /// <summary>
        /// 将object类型值转化为ushort
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private ushort ToValue(object obj, ushort defaultValue)
        {
            ushort inum = 0;
            if (obj != null && obj != DBNull.Value && ushort.TryParse(obj.ToString(), out inum))
            {
                return inum;
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// 写入硫化机设备
        /// </summary>
        /// <param name="block">数据块</param>
        /// <param name="start">起始地址</param>
        /// <param name="buff">数据</param>
        /// <returns>true|false</returns>
        public override bool Write(int block, int start, object[] buff)
        {
            lock (this)
            {
                try
                {
                    // More than 256 values fails with nothing sent.
                    if (buff.Length > 256)
                    {
                        return false;
                    }
                    int len = buff.Length;
                    // Example: 60 values give n = 2 and m = 10, written as 25, 25 and 10 words at
                    // start, start + 25 and start + 50. If a later piece fails, the earlier pieces
                    // are already written on the PLC.
                    int MAXLEN = 25;

                    int n = len / MAXLEN;
                    int m = len % (MAXLEN);

                    bool Result = true;
                    for (int i = 0; i < n; i++)
                    {
                        object[] buffs = new object[MAXLEN];
                        for (int j = i * MAXLEN; j < (i + 1) * MAXLEN; j++)
                        {
                            buffs[j - i * MAXLEN] = buff[j];
                        }
                        Result = WriteMax25(block, start + i * MAXLEN, buffs);
                        if (!Result)
                        {
                            return false;
                        }
                    }
                    if (m > 0)
                    {
                        object[] buffs = new object[m];
                        for (int i = n * MAXLEN; i < n * MAXLEN + m; i++)
                        {
                            buffs[i - n * MAXLEN] = buff[i];
                        }
                        Result = WriteMax25(block, start + n * MAXLEN, buffs);
                    }
                    // With an empty buff, no piece is sent and true is returned.
                    return Result;
                }
                catch (Exception ex)
                {
                    ICSharpCode.Core.LoggingService.Error(string.Format("写入PLC（OMRON）设备失败-({0})!", ex.Message));
                    return false;
                }
            }
        }

        private bool WriteMax25(int block, int start, object[] buff)
        {
            lock (this)
            {
                if (!this.Open())
                {
                    return false;
                }
                // Values that don't parse as int are written as 0; a null entry throws, and Write
                // catches it.
                int[] values = new int[buff.Length];
                for (int i = 0; i < buff.Length; i++)
                {
                    values[i] = 0;
                    int.TryParse(buff[i].ToString(), out values[i]);
                }
                // The factory sends each word as four-digit decimal text and returns the reply's
                // two-character code.
                string returnCode = _serialPortFactory.Write(block, start, values);

                if (returnCode != "00")
                {
                    string msg = GetErrInfo(returnCode);
                    ICSharpCode.Core.LoggingService.Error("PLC【欧姆龙】写入失败：" + msg);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 关闭硫化机设备
        /// </summary>
        public override void Close()
        {
            lock (this)
            {
                try
                {
                    // The port belongs to the shared factory, so this closes it for every
                    // equipment that uses it. With no factory yet, the NullReferenceException is
                    // logged.
                    _serialPortFactory.MainSerialPort.Close();
                    if (_serialPortFactory.MainSerialPort.IsOpen)
                    {
                        ICSharpCode.Core.LoggingService.Warn("PLC【欧姆龙】关闭失败：端口处于打开状态");
                    }
                    else
                    {
                        this.State = false;
                        _isOpen = false;
                    }
                }
                catch (Exception ex)
                {
                    ICSharpCode.Core.LoggingService.Error("PLC【欧姆龙】关闭失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Matches the two-character code exactly, so lower-case text such as "0b" and the empty
        /// code from a timeout both get "未知错误".
        /// </summary>
        public string GetErrInfo(string errCode)
        {
            string errInfo = "未知错误";
            switch (errCode)
            {
                case "00":
                    errInfo = "正常完成！";
                    break;

                case "01":
                    errInfo = "在RUN模式下不可执行！";
                    break;

                case "02":
                    errInfo = "在MONITOR模式下不可执行";
                    break;

                case "04":
                    errInfo = "地址越界";
                    break;

                case "0B":
                    errInfo = "在PROGRAM模式下不可执行";
                    break;

                case "13":
                    errInfo = "FCS错误";
                    break;

                case "14":
                    errInfo = "格式错误";
                    break;

                case "15":
                    errInfo = "入口号数据错误";
                    break;

                case "16":
                    errInfo = "命令不支持";
                    break;

                case "18":
                    errInfo = "帧长度错误";
                    break;

                case "19":
                    errInfo = "不可执行";
                    break;

                case "23":
                    errInfo = "用户存储区写保护";
                    break;

                case "A3":
                    errInfo = "由于数据传送中FCS错误而终止";
                    break;

                case "A4":
                    errInfo = "由于数据传送中格式错误而终止";
                    break;

                case "A5":
                    errInfo = "由于数据传送中入口号数据错误而终止";
                    break;

                case "A8":
                    errInfo = "由于数据传送中帧长错误而终止";
                    break;

                default:
                    errInfo = "未知错误";
                    break;
            }
            return errInfo;
        }
    }
}
