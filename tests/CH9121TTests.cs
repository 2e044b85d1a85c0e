/*
 * Checks CH9121T's packet building and reply parsing byte by byte, using replies made by hand with
 * Reply. The asserted offsets fix the layout: a 16-byte head, the command or reply code at 16, the
 * MAC at 17 to 22, a data length at 29 and data from 30, with the port 1 block 74 bytes into the
 * data and port 2 65 bytes after it. The error tests pin down which bad replies give 0 and which
 * throw.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ralviVan.Tests
{
    public class CH9121TTests
    {
        private static readonly byte[] Mac = { 0x02, 0x91, 0x21, 0x00, 0x00, 0x01 };

        /// <summary>模块应答：固定头 + 应答码 + 模块 MAC，其余为 0</summary>
        private static byte[] Reply(byte code, int length = CH9121T.NET_COMM_LENGTH)
        {
            // Bytes after the MAC stay 0, so each test sets only the length byte and data it
            // needs.
            var r = new byte[length];
            CH9121T.CH9121T_CONFIG_HEAD.CopyTo(r, 0);
            r[16] = code;
            Mac.CopyTo(r, 17);
            return r;
        }

        // ========== 搜索、读取、写入、复位、波特率 ==========

        [Fact]
        public void SearchPacketAndReply()
        {
            var ch = new CH9121T();
            var ins = ch.getIns(CH9121T.NET_MODULE_CMD_SEARCH);
            Assert.Equal(285, ins.length);
            Assert.Equal("CH9121_CFG_FLAG\0", Encoding.ASCII.GetString(ins.data, 0, 16));
            Assert.Equal(CH9121T.NET_MODULE_CMD_SEARCH, ins.data[16]);
            // A search carries no MAC: every byte after the code is 0.
            Assert.All(ins.data.Skip(17), b => Assert.Equal(0, b));

            var r = Reply(CH9121T.NET_MODULE_ACK_SEARCH);
            // Search body: length 12 covers the IP at 30 to 33 and eight name bytes at 34 to 41,
            // and the firmware byte at 42 lies just past the counted data.
            r[29] = 12;
            new byte[] { 192, 168, 1, 200 }.CopyTo(r, 30);
            Encoding.ASCII.GetBytes("CH9121T1").CopyTo(r, 34);
            r[42] = 5;

            Assert.Equal(CH9121T.NET_MODULE_ACK_SEARCH, ch.parseIns(r, r.Length));
            var c = ch.CH9121T_NetSearchConfig;
            Assert.Equal("02:91:21:00:00:01", CH9121T.ByteToMAC(c.bDevMAC));
            Assert.Equal("192.168.1.200", CH9121T.ByteToIP(c.bDevIP));
            Assert.Equal("CH9121T1", CH9121T.ByteToString(c.szModulename));
            Assert.Equal(5, c.bFirmwareVer);
        }

        [Fact]
        public void ReadReplyShowsTheBlockAt104AsPort1()
        {
            var ch = new CH9121T();
            var get = ch.getIns(CH9121T.NET_MODULE_CMD_GET, Mac);
            Assert.Equal(CH9121T.NET_MODULE_CMD_GET, get.data[16]);
            Assert.Equal(Mac, get.data.Skip(17).Take(6));

            var r = Reply(CH9121T.NET_MODULE_ACK_GET);
            r[29] = 204;
            // The name at 35 is data offset 5; the port 1 block starts at 104 (30 + 74) with its
            // baud 12 bytes in, and 00 C2 01 00 read low byte first is 0x0001C200 = 115200.
            Encoding.ASCII.GetBytes("Lab").CopyTo(r, 35);
            new byte[] { 0x00, 0xC2, 0x01, 0x00 }.CopyTo(r, 104 + 12);
            // Port 2 starts 65 bytes later, at 169, and its first byte is bIndex; its baud 80 25
            // 00 00 gives 9600, while port 1's bIndex stays 0 from the zero fill.
            r[169] = 1;
            new byte[] { 0x80, 0x25, 0x00, 0x00 }.CopyTo(r, 169 + 12);

            Assert.Equal(CH9121T.NET_MODULE_ACK_GET, ch.parseIns(r, r.Length));
            Assert.Equal("Lab", CH9121T.ByteToString(ch.CH9121T_NetReadConfig.szModulename));
            Assert.Equal(115200u, ch.CH9121T_Port_1_ReadConfig.dBaudRate);
            Assert.Equal(0, ch.CH9121T_Port_1_ReadConfig.bIndex);
            Assert.Equal(9600u, ch.CH9121T_Port_2_ReadConfig.dBaudRate);
            Assert.Equal(1, ch.CH9121T_Port_2_ReadConfig.bIndex);
        }

        [Fact]
        public void WritePacketHoldsTheConfigAndItsAckReadsBackUnderTheSamePorts()
        {
            var ch = new CH9121T();
            // Starts from a new config, so every byte not set here must come out 0.
            var cfg = new CH9121T._NET_DEVICE_CONFIG();
            CH9121T.StringToByte("Lab-Module", cfg.HWCfg.szModulename);
            cfg.HWCfg.bDevIP = CH9121T.IPToByte("192.168.1.50");
            cfg.PortCfg[0].wNetPort = 8080;
            cfg.PortCfg[0].dBaudRate = 9600;
            cfg.PortCfg[1].bIndex = 1;
            cfg.PortCfg[1].dBaudRate = 4800;

            var ins = ch.getSetIns(Mac, null, cfg);
            var d = ins.data;
            Assert.Equal(CH9121T.NET_MODULE_CMD_SET, d[16]);
            Assert.Equal(Mac, d.Skip(17).Take(6));
            Assert.Equal(204, d[29]);
            // Offsets are config offsets plus 30: name at 35, IP at 62, port 1 wNetPort at 108 as
            // 90 1F (8080 = 0x1F90, low byte first), port 1 baud at 116, port 2 bIndex at 169, and
            // nothing past 30 + 204 = 234.
            Assert.Equal("Lab-Module", Encoding.ASCII.GetString(d, 35, 10));
            Assert.Equal(new byte[] { 192, 168, 1, 50 }, d.Skip(62).Take(4));
            Assert.Equal(new byte[] { 0x90, 0x1F }, d.Skip(108).Take(2));
            Assert.Equal(new byte[] { 0x80, 0x25, 0x00, 0x00 }, d.Skip(116).Take(4));
            Assert.Equal(1, d[169]);
            Assert.All(d.Skip(234), b => Assert.Equal(0, b));

            // Changing only the code turns the sent packet into a write ack, so parsing it shows
            // the body reads back into the same port slots it was written from.
            d[16] = CH9121T.NET_MODULE_ACK_SET;
            Assert.Equal(CH9121T.NET_MODULE_ACK_SET, ch.parseIns(d, ins.length));
            Assert.Equal("192.168.1.50", CH9121T.ByteToIP(ch.CH9121T_NetReadConfig.bDevIP));
            Assert.Equal(9600u, ch.CH9121T_Port_1_ReadConfig.dBaudRate);
            Assert.Equal(8080, ch.CH9121T_Port_1_ReadConfig.wNetPort);
            Assert.Equal(4800u, ch.CH9121T_Port_2_ReadConfig.dBaudRate);
        }

        [Fact]
        public void ResetAndBaudPacketsAndAcksLeaveTheStoredConfig()
        {
            var ch = new CH9121T();
            var reset = ch.getIns(CH9121T.NET_MODULE_CMD_RESET, Mac);
            Assert.Equal(CH9121T.NET_MODULE_CMD_RESET, reset.data[16]);
            Assert.Equal(Mac, reset.data.Skip(17).Take(6));
            var baud = ch.getSetBaudIns(Mac, 115200);
            Assert.Equal(CH9121T.NET_MODULE_CMD_SET_BAUD, baud.data[16]);
            Assert.Equal(Mac, baud.data.Skip(17).Take(6));
            Assert.Equal(4, baud.data[29]);
            Assert.Equal(new byte[] { 0x00, 0xC2, 0x01, 0x00 }, baud.data.Skip(30).Take(4));

            // Taken before the acks; Assert.Same then checks that the reset and baud acks keep
            // these stored objects instead of replacing them.
            var stored = ch.CH9121T_NetDeviceConfig;
            var port1 = ch.CH9121T_Port_1_ReadConfig;
            Assert.Equal(CH9121T.NET_MODULE_ACK_RESET, ch.parseIns(Reply(0x83), 285));
            Assert.Equal(CH9121T.NET_MODULE_ACK_SET_BAUD, ch.parseIns(Reply(0x89), 285));
            Assert.Same(stored, ch.CH9121T_NetDeviceConfig);
            Assert.Same(port1, ch.CH9121T_Port_1_ReadConfig);
        }

        // ========== 错误路径 ==========

        [Fact]
        public void BadRepliesGiveZeroNaksTheirCodeAndShortBodiesThrow()
        {
            var ch = new CH9121T();
            var wrongHead = Reply(CH9121T.NET_MODULE_ACK_GET);
            wrongHead[3] = (byte)'X';
            // A changed head byte, the unknown code 0x85 and a 16-byte packet without a code byte
            // all give 0 rather than throwing.
            Assert.Equal(0, ch.parseIns(wrongHead, 285));
            Assert.Equal(0, ch.parseIns(Reply(0x85), 285));
            Assert.Equal(0, ch.parseIns(Reply(CH9121T.NET_MODULE_ACK_GET), 16));
            // 0xC0, 0xC1 and 0xC2 each come back as their own code.
            Assert.Equal(new byte[] { 0xC0, 0xC1, 0xC2 }, new byte[] { 0xC0, 0xC1, 0xC2 }.Select(c => ch.parseIns(Reply(c), 285)));

            // A read ack one byte short of 30 + 204 and a search ack that ends before the firmware
            // byte at 42 both throw ArgumentException, which HandleReply shows as a parse error.
            Assert.Throws<ArgumentException>(() => ch.parseIns(Reply(CH9121T.NET_MODULE_ACK_GET, 233), 233));
            Assert.Throws<ArgumentException>(() => ch.parseIns(Reply(CH9121T.NET_MODULE_ACK_SEARCH, 42), 42));
        }

        [Fact]
        public void BadIpAndMacStringsAreRefused()
        {
            // Fewer than four parts, an octet over 255 and empty text are each refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => CH9121T.IPToByte("192.168.1"));
            Assert.Throws<ArgumentException>(() => CH9121T.IPToByte("192.168.1.256"));
            Assert.Throws<ArgumentException>(() => CH9121T.IPToByte(""));
            // A MAC with five parts gives ArgumentException and a non-hex part gives
            // FormatException; the last case shows that dashes and colons are both taken as
            // separators, even mixed.
            Assert.Throws<ArgumentException>(() => CH9121T.MACToByte("02:91:21:00:00"));
            Assert.Throws<FormatException>(() => CH9121T.MACToByte("02:91:21:00:00:GG"));
            Assert.Equal(Mac, CH9121T.MACToByte("02-91-21:00:00:01"));
        }
    }
}
