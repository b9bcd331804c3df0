/*
 * Runs the HostLink COM Equip against a HostLinkPlc over a socat pty pair that the class fixture
 * starts once. One Equip is shared by every test, so tests see each other's port state and DM
 * words and keep to separate addresses. The driver writes words as decimal digits in the four hex
 * digits of a DM word, and reads them back the same way except on block 3005. Factory reaches the
 * driver-wide SerialPortFactory to check its port and its text helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using OmronPlc;
using Xunit;
using Zenrolor.Equip.OMRON.HostLink;
using Zenrolor.Equip.OMRON.HostLink.COM;
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.COM;

namespace OmronTests
{
    /// <summary>
    /// The HostLink driver's jobs, against the stand-in PLC on one end of a socat pty pair. The
    /// driver's SerialPortFactory is one a process, so every test shares the pair.
    /// </summary>
    public class HostLinkTests : IClassFixture<HostLinkTests.Line>
    {
        /// <summary>
        /// The pair, the stand-in on one end and the one Equip that the framework would hold for the
        /// other; a pty carries no parity or 7-bit frame (see the README), so the line is 8 bits, no
        /// parity.
        /// </summary>
        public class Line : IDisposable
        {
            /// <summary>
            /// The port path lies in the temp folder and carries the process id, so two test runs
            /// on one machine get separate links.
            /// </summary>
            public readonly ConnType Settings = new ConnType { StationNum = "00", PortName = Path.Combine(Path.GetTempPath(), "omron-test-com-" + Environment.ProcessId), BaudRate = 9600, Parity = "None", DataBits = 8, StopBits = "2", BuffSize = 1024 };

            public readonly HostLinkPlc Device;

            public readonly Equip Equip;

            private readonly Process _socat;

            public Line()
            {
                string plcEnd = Settings.PortName + "-plc";
                // raw and echo=0 pass bytes unchanged and send nothing back to the writer, so each
                // side reads only the other's frames.
                _socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", Settings.PortName, plcEnd));
                // socat makes the links a little after it starts: wait up to 100 × 50 ms = 5 s for
                // both, then go on either way.
                for (int i = 0; i < 100 && !(File.Exists(Settings.PortName) && File.Exists(plcEnd)); i++)
                {
                    Thread.Sleep(50);
                }
                Device = new HostLinkPlc(plcEnd);
                Device.Start();
                Equip = new Equip { Name = "PLC1", Main = new EquipMain { ConnType = Settings } };
            }

            public void Dispose()
            {
                Device.Stop();
                _socat.Kill();
                _socat.WaitForExit();
            }
        }

        private readonly Line _line;

        private readonly Equip _equip;

        public HostLinkTests(Line line)
        {
            _line = line;
            _equip = line.Equip;
        }

        /// <summary>
        /// The driver's one SerialPortFactory, built from the same settings when a test asks first.
        /// </summary>
        private SerialPortFactory Factory
        {
            get
            {
                ConnType ct = _line.Settings;
                return SerialPortFactory.GetInstance(ct.StationNum, ct.PortName, ct.BaudRate, ct.Parity, ct.DataBits, ct.StopBits, ct.BuffSize);
            }
        }

        [Fact]
        public void OpenOpensTheSerialPort()
        {
            // Tests share the Equip and run in any order, so start from closed.
            _equip.Close();

            Assert.True(_equip.Open());
            Assert.True(_equip.State);
            Assert.True(Factory.MainSerialPort.IsOpen);

            // A second Equip on the shared port opens too; when it closes the port, the first
            // opens it again.
            Equip other = new Equip { Name = "PLC2", Main = _equip.Main };
            Assert.True(other.Open());
            other.Close();
            object[] buff;
            Assert.True(_equip.Read("100", 0, 1, out buff));
        }

        [Fact]
        public void ReadReturnsTheDmWordsAsDecimalDigits()
        {
            // The driver reads the hex digits of each word as a decimal number: 0x0022 gives 22.
            _line.Device.Words[105] = 0x0001;
            _line.Device.Words[106] = 0x0022;
            _line.Device.Words[107] = 0x0333;

            object[] buff;
            Assert.True(_equip.Read("100", 5, 3, out buff));
            Assert.Equal(new object[] { 1, 22, 333 }, buff);
        }

        [Fact]
        public void WriteStoresTheWordsAsDecimalDigits()
        {
            Assert.True(_equip.Write(200, 5, new object[] { 1, 22, 333 }));
            Assert.Equal(new ushort[] { 0x0001, 0x0022, 0x0333 }, _line.Device.Words.Skip(205).Take(3));
        }

        [Fact]
        public void CloseClosesThePort()
        {
            _equip.Open();
            _equip.Close();

            Assert.False(_equip.State);
            // Close on the one Equip closes the driver's shared port, not only its own state.
            Assert.False(Factory.MainSerialPort.IsOpen);
        }

        [Fact]
        public void GetErrInfoNamesTheEndCode()
        {
            // Each known end code has its own text, and an unknown code such as 99 gets the
            // fallback.
            Assert.Equal("地址越界", _equip.GetErrInfo("04"));
            Assert.Equal("FCS错误", _equip.GetErrInfo("13"));
            Assert.Equal("未知错误", _equip.GetErrInfo("99"));
        }

        [Fact]
        public void SerialPortFactoryHelpers()
        {
            SerialPortFactory f = Factory;
            // 'A' is 0x41 and 'B' is 0x42, whose XOR is 0x03, so FCS appends 03, '*' and CR.
            Assert.Equal("AB03*\r", f.FCS("AB"));
            Assert.Equal("0007", f.FillZero("7", 4));
            Assert.Equal("12345", f.FillZero("12345", 4));
            // The end code is the two characters after '@', the station and the command; a frame
            // too short for them gives empty text.
            Assert.Equal("04", f.GetReturnCode("@00RD0441*\r"));
            Assert.Equal("", f.GetReturnCode("@00RD"));
            // 255 is 0xFF, padded to four digits; text that is not a number comes back as it was.
            Assert.Equal("00FF", f.DEC2HEX("255"));
            Assert.Equal("x", f.DEC2HEX("x"));
            Assert.Equal("255", f.HEX2DEC("FF"));
            // 5 is 101 in binary, padded to four bits and listed most significant bit first.
            Assert.Equal(new[] { 0, 1, 0, 1 }, f.ParseBinaryValue(5, 4));
            Assert.Equal(new object[] { 5 }, f.GetValues("101"));
            Assert.Equal("12AB", f.ToDEC("12AB"));
        }

        [Fact]
        public void ReadOf45WordsSpansThe20WordChunks()
        {
            for (int i = 0; i < 45; i++)
            {
                // The decimal digits of i × 37 are stored as hex, as the driver writes them; the
                // last, 44 × 37 = 1628, is stored as 0x1628.
                _line.Device.Words[1000 + i] = Convert.ToUInt16((i * 37).ToString(), 16);
            }

            object[] buff;
            Assert.True(_equip.Read("1000", 0, 45, out buff));
            Assert.Equal(Enumerable.Range(0, 45).Select(i => (object)(i * 37)), buff);
        }

        [Fact]
        public void WriteOf60WordsSpansThe25WordChunksAndReadsBack()
        {
            object[] values = Enumerable.Range(0, 60).Select(i => (object)(i * 111)).ToArray();

            Assert.True(_equip.Write(2000, 0, values));
            object[] buff;
            Assert.True(_equip.Read("2000", 0, 60, out buff));
            Assert.Equal(values, buff);
        }

        [Fact]
        public void Block3005ReadsAsHexAndOtherBlocksAsDecimal()
        {
            _line.Device.Words[3005] = 0x0255;

            object[] buff;
            // Block 3005 takes the word's hex value, 0x255 = 597; block 3000 at start 5 is the
            // same word read as decimal, 255.
            Assert.True(_equip.Read("3005", 0, 1, out buff));
            Assert.Equal(0x255, buff[0]);
            Assert.True(_equip.Read("3000", 5, 1, out buff));
            Assert.Equal(255, buff[0]);
        }

        [Fact]
        public void ReadFailsForMoreThan256WordsABlockThatIsNoNumberOrAnEndCode()
        {
            object[] buff;

            Assert.False(_equip.Read("100", 0, 257, out buff));
            Assert.All(buff, v => Assert.Equal(0, v));
            // DM is not a number; 9990 plus 20 words passes the 10000-word array, so the PLC
            // answers 04 and State ends false.
            Assert.False(_equip.Read("DM", 0, 1, out buff));
            Assert.False(_equip.Read("9990", 0, 20, out buff));
            Assert.False(_equip.State);

            // An end code with no data, on a block read as hex.
            int[] words;
            // Factory.Read returns the end code itself; 04 is what the PLC sends when address plus
            // count passes 10000.
            Assert.Equal("04", Factory.Read(3016, 6980, 20, out words));
        }

        [Fact]
        public void ReadAndWriteFailWhenThePlcDoesNotAnswer()
        {
            // Stop closes the PLC's port, so neither job gets an answer; Start reopens it and
            // drops any bytes left from those attempts before it serves again.
            _line.Device.Stop();
            object[] buff;
            Assert.False(_equip.Read("100", 0, 1, out buff));
            Assert.False(_equip.Write(100, 0, new object[] { 1 }));
            _line.Device.Start();
            _line.Device.Words[100] = 0x0042;

            Assert.True(_equip.Read("100", 0, 1, out buff));
            Assert.Equal(42, buff[0]);
        }
    }
}
