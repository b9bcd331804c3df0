/*
 * Connects to one PLC over TCP and reads or writes 16-bit words through a TcpFactory. Open parses
 * the connection's IP list into a name-to-address map once, looks up this equipment's Name and
 * builds a factory on port 9600. It then reuses that factory while _isOpen is set. Read splits a
 * request into pieces of at most 50 words, and each piece goes through ReadByLen, which reopens
 * the connection if needed before calling the factory. Write and Close act on whatever factory
 * Open last created, so Open must succeed first; Write turns every exception into false, and Close
 * swallows them.
 */
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.GroupNet;
using System;
using System.Collections.Generic;

namespace Zenrolor.Equip.OMRON.FINS.GroupNet
{
    /// <summary>
    /// 【硫化机】设备类
    /// </summary>
    public class Equip : BaseEquip
    {
        /// <summary>
        /// Factory from the latest Open that had to connect; null until then, and replaced each
        /// time Open connects again.
        /// </summary>
        private TcpFactory _socketFactory = null;

        /// <summary>
        /// Set only after a successful connect, and cleared by a failed Open or by a Close whose
        /// socket then reports not connected. While it is true, Open returns at once.
        /// </summary>
        private bool _isOpen = false;

        /// <summary>
        /// Connection settings cast from Main.ConnType; only IPList is read here.
        /// </summary>
        private ConnType connType = null;

        /// <summary>
        /// Map from equipment name to PLC address, filled by GetIPS and indexed by Name in
        /// GetTcpFactory.
        /// </summary>
        private Dictionary<string, string> _dicIP = null;

        /// <summary>
        /// 获取IP列表
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetIPS()
        {
            connType = (ConnType)this.Main.ConnType;
            _dicIP = new Dictionary<string, string>();
            try
            {
                if (!string.IsNullOrEmpty(connType.IPList))
                {
                    // Expected format is "name:ip;name:ip". An entry without ':' is skipped. A
                    // repeated name throws; the catch logs it, stops parsing, and returns only the
                    // entries added so far.
                    string[] ss = connType.IPList.Split(';');
                    if (ss != null && ss.Length > 0)
                    {
                        foreach (var s in ss)
                        {
                            if (!string.IsNullOrEmpty(s))
                            {
                                string[] arr = s.Split(':');
                                if (arr != null && arr.Length > 1)
                                {
                                    // Only the first two fields of an entry count, so "a:b:c" maps
                                    // a to b.
                                    _dicIP.Add(arr[0], arr[1]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ICSharpCode.Core.LoggingService.Error("打开设备失败:解析设备配置错误-" + ex.Message);
            }
            // After an error, the partly filled map is returned and also kept in _dicIP.
            return _dicIP;
        }

        /// <summary>
        /// 获取欧姆龙工厂
        /// </summary>
        /// <returns></returns>
        private TcpFactory GetTcpFactory()
        {
            // Throws KeyNotFoundException when Name has no entry in the list; Open catches it and
            // reports failure.
            var pcip = _dicIP[this.Name];

            // Each call builds a new factory object with empty station arguments and the port
            // fixed at 9600.
            _socketFactory = TcpFactory.GetInstance(string.Empty, string.Empty, pcip, "9600");

            return _socketFactory;
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        /// <returns>true|false</returns>
        public override bool Open()
        {
            try
            {
                // The list is parsed only while _dicIP is null, so every later Open reuses the
                // first map.
                if (_dicIP == null)
                {
                    _dicIP = GetIPS();
                }

                // The socket itself is not checked on this path; the flag and a factory are enough
                // to report success.
                if (_isOpen && _socketFactory != null)
                {
                    return true;
                }
                this.State = false;
                _socketFactory = GetTcpFactory();
                // Open only when the handshake in creatConn succeeded and the socket is connected;
                // otherwise the socket is closed.
                if (!_socketFactory.creatConn() || !_socketFactory.MainTCPSocket.Connected)
                {
                    // The failed socket is closed, but the field still holds this factory; the
                    // next Open replaces it because _isOpen is still false.
                    _socketFactory.MainTCPSocket.Close();
                    this.State = false;
                    return this.State;
                }

                this.State = true;
                _isOpen = true;
                System.Console.WriteLine("连接成功!");
                return this.State;
            }
            catch (Exception ex)
            {
                // Errors that reach this catch include a missing Name, a malformed address from
                // IPAddress.Parse and a TimeoutException when the handshake gets no reply.
                this.State = false;
                _isOpen = false;
                System.Console.WriteLine(ex.Message);
                return this.State;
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
            buff = new object[len];
            try
            {
                // More than 256 words fails before any I/O and returns a zero-filled buffer. Other
                // failures leave unread slots null.
                if (len > 256)
                {
                    for (int i = 0; i < len; i++)
                        buff[i] = 0;
                    this.State = false;
                    return false;
                }
                int MAXLEN = 50;
                // Example: len 120 gives n = 2 and m = 20, so ReadByLen reads 50 words at start,
                // 50 at start + 50 and 20 at start + 100, and each piece is copied to the same
                // offset in buff. A len of 0 reads nothing and returns true.
                int n = len / MAXLEN;
                int m = len % (MAXLEN);
                bool Result = true;

                for (int i = 0; i < n; i++)
                {
                    object[] buffs;
                    Result = ReadByLen(block, start + i * MAXLEN, MAXLEN, out buffs);
                    // A failed piece ends the call. Words already copied stay in buff, but the
                    // result is false.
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
                // Exceptions from ReadByLen, such as a non-numeric block or a reply timeout, end
                // up here.
                ICSharpCode.Core.LoggingService.Error(string.Format("读取PLC（OMRON）设备失败-({0})!", ex.Message));
                this.State = false;
                return false;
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
            // Holding the lock on this equipment keeps Open, the request and its reply for one
            // piece together; Write and Close take the same lock.
            lock (this)
            {
                buff = new object[len];
                // While connected, Open returns at once, so only the first piece pays for a
                // connect.
                if (!this.Open())
                {
                    return false;
                }

                object[] values;
                // A non-numeric block throws FormatException, which Read catches.
                int blockId = Convert.ToInt32(block);
                bool result = _socketFactory.Read(blockId, start, len, out values);

                if (!result)
                {
                    this.State = false;
                    return false;
                }
                this.State = true;

                for (int i = 0; i < len; i++)
                {
                    int tmp = 0;
                    // A value whose text fails to parse is stored as 0.
                    int.TryParse(values[i].ToString(), out tmp);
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
                    // Write does not call Open and uses the factory left by the last Open; with
                    // none yet, the NullReferenceException is caught and false is returned. More
                    // than 256 values fails without sending anything.
                    if (buff.Length > 256)
                    {
                        return false;
                    }

                    int[] values = new int[buff.Length];
                    for (int i = 0; i < buff.Length; i++)
                    {
                        int outvalue = 0;
                        // Entries that don't parse as int, such as "1.5", are sent as 0; a null
                        // entry throws and the call returns false.
                        int.TryParse(buff[i].ToString(), out outvalue);
                        values[i] = outvalue;
                    }

                    // All values go in one frame, unlike Read's 50-word pieces. A reply timeout or
                    // a reply mismatch gives false, and State is left as it was.
                    return _socketFactory.Write(block, start, values);
                }
                catch (Exception)
                {
                    return false;
                }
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
                    // State and _isOpen are cleared only when Connected reads false after the
                    // close, which forces the next Open to build a new factory. With no factory
                    // yet, the exception is swallowed.
                    _socketFactory.MainTCPSocket.Close();
                    if (!_socketFactory.MainTCPSocket.Connected)
                    {
                        this.State = false;
                        _isOpen = false;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
