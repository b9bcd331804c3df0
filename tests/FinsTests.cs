using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OmronPlc;
using Xunit;
using Zenrolor.Equip.OMRON.FINS.GroupNet;
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.GroupNet;

namespace OmronTests
{
    /// <summary>
    /// The FINS/TCP driver's jobs, against the stand-in PLC on 127.0.0.2:9600.
    /// </summary>
    public class FinsTests : IClassFixture<FinsTests.Plc>
    {
        /// <summary>
        /// xUnit builds this once for the class and disposes it after the last test; Stop ends the
        /// listener, and with it the accept thread.
        /// </summary>
        public class Plc : IDisposable
        {
            public readonly FinsPlc Device = new FinsPlc(IPAddress.Parse("127.0.0.2"));

            public Plc()
            {
                Device.Start();
            }

            public void Dispose()
            {
                Device.Stop();
            }
        }

        private readonly FinsPlc _plc;

        public FinsTests(Plc plc)
        {
            _plc = plc.Device;
        }

        private static Equip NewEquip(string name = "PLC1", string ipList = "PLC0:127.0.0.3;PLC1:127.0.0.2")
        {
            return new Equip { Name = name, Main = new EquipMain { ConnType = new ConnType { IPList = ipList } } };
        }

        [Fact]
        public void OpenConnectsToTheListedPlcAndFailsForAnUnlistedNameOrNoPlc()
        {
            Equip equip = NewEquip();
            Assert.True(equip.Open());
            Assert.True(equip.State);
            equip.Close();

            // PLC9 has no entry in the list; PLC0 has one, but no server answers at its address.
            Assert.False(NewEquip("PLC9").Open());
            Assert.False(NewEquip("PLC0").Open());

            // A server that refuses the handshake with FINS/TCP error 0x24, then one that takes the
            // connection and never answers.
            TcpListener server = new TcpListener(IPAddress.Parse("127.0.0.4"), 9600);
            server.Start();
            server.AcceptTcpClientAsync().ContinueWith(t => t.Result.GetStream().Write(new byte[] { 0x46, 0x49, 0x4E, 0x53, 0, 0, 0, 8, 0, 0, 0, 3, 0, 0, 0, 0x24 }));
            // Only the first accepted client gets the written reply; the second connection waits
            // in the listener's queue and never hears back.
            Assert.False(NewEquip("PLC1", "PLC1:127.0.0.4").Open());
            Assert.False(NewEquip("PLC1", "PLC1:127.0.0.4").Open());
            server.Stop();
        }

        [Fact]
        public void ReadReturnsTheDmWordsAsNumbers()
        {
            _plc.Words[105] = 12;
            _plc.Words[106] = 0x00AB;
            _plc.Words[107] = 0x1234;
            Equip equip = NewEquip();
            equip.Open();

            object[] buff;
            Assert.True(equip.Read("100", 5, 3, out buff));
            // The words come back as boxed ints; boxed ushorts would not equal these.
            Assert.Equal(new object[] { 12, 0xAB, 0x1234 }, buff);
            equip.Close();
        }

        [Fact]
        public void WriteStoresSeveralWords()
        {
            Equip equip = NewEquip();
            equip.Open();

            Assert.True(equip.Write(200, 5, new object[] { 12, 345, 6789 }));
            Assert.Equal(new ushort[] { 12, 345, 6789 }, _plc.Words.Skip(205).Take(3));
            // -1 is kept as its low 16 bits, 0xFFFF, so the word reads 65535.
            Assert.True(equip.Write(200, 5, new object[] { -1, 2 }));
            Assert.Equal(new ushort[] { 65535, 2 }, _plc.Words.Skip(205).Take(2));
            equip.Close();
        }

        [Fact]
        public void CloseDropsTheConnection()
        {
            Equip equip = NewEquip();
            equip.Open();
            equip.Close();

            Assert.False(equip.State);
            Assert.False(equip.Write(300, 0, new object[] { 1 }));
        }

        [Fact]
        public void GetIPSMapsNamesAndSkipsAnEntryWithoutASeparator()
        {
            Assert.Equal("127.0.0.2", NewEquip().GetIPS()["PLC1"]);
            Assert.Equal(new[] { "A", "C" }, NewEquip("A", "A:127.0.0.4;B;C:127.0.0.5").GetIPS().Keys);
        }

        [Fact]
        public void WriteOf120WordsGoesInOneRequestAndReadsBackAcrossThe50WordChunks()
        {
            // Values run from 7 to 119 × 500 + 7 = 59507, all within one word; the write's request
            // length is 8 + 18 + 120 × 2 = 266, within the server's 2048.
            object[] values = Enumerable.Range(0, 120).Select(i => (object)(i * 500 + 7)).ToArray();
            Equip equip = NewEquip();
            equip.Open();

            Assert.True(equip.Write(1000, 0, values));
            Assert.Equal(values.Select(v => (ushort)(int)v), _plc.Words.Skip(1000).Take(120));
            object[] buff;
            Assert.True(equip.Read("1000", 0, 120, out buff));
            Assert.Equal(values, buff);
            equip.Close();
        }

        [Fact]
        public void ReadRefusesMoreThan256WordsAndFailsOnAnEndCode()
        {
            Equip equip = NewEquip();
            equip.Open();

            object[] buff;
            // 257 is past the 256-word limit, so Read fails, and any words left in buff must be
            // zero.
            Assert.False(equip.Read("100", 0, 257, out buff));
            Assert.All(buff, v => Assert.Equal(0, v));
            // Block 40000 plus start 0 plus one word passes the server's 32768 words, so it
            // answers end code 0x1103 and the driver clears State.
            Assert.False(equip.Read("40000", 0, 1, out buff));
            Assert.False(equip.State);
            equip.Close();
        }
    }
}
