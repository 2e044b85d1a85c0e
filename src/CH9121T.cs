/*
 * Builds and parses the fixed 285-byte configuration packets exchanged with a CH9121
 * network-to-serial module. getIns, getSetIns and getSetBaudIns each start from BuildPacket, fill
 * in the command-specific bytes and store the result in CH9121T_Ins before returning it. Incoming
 * replies go through parseIns. It checks the 16-byte flag and the ACK code, then passes the packet
 * to getNetSearchConfig or getNetReadConfig. The results replace the search and read fields on the
 * instance. The nested config classes map fixed byte offsets to fields in both directions, using
 * little-endian helpers for multi-byte values.
 */
using System;
using System.Linq;
using System.Text;

namespace ralviVan
{
    /// <summary>
    /// Each instance keeps the last instruction it built and the last configurations it parsed, so
    /// the results of one parseIns call stay readable until the next call replaces them.
    /// </summary>
    public class CH9121T
    {
        // ========== 端口常量 ==========
        public const int CH9121_RX_PORT = 50000;
        public const int PC_RX_PORT = 60000;

        // ========== 协议常量 ==========

        /// <summary>网络模块数据区长度</summary>
        public const int NET_MODULE_DATA_LENGTH = 255;

        /// <summary>CH9121 设备配置区长度（HWCfg 74 + PortCfg 65×2）</summary>
        public const int MODULE_CFG_LEN_NEW = 74 + 65 * 2; // 204

        /// <summary>完整网络通信包长度（fixed 16 + cmd 1 + MAC 6 + pcMAC 6 + len 1 + data 255 = 285）</summary>
        public const int NET_COMM_LENGTH = 16 + 1 + 6 + 6 + 1 + NET_MODULE_DATA_LENGTH; // 285

        /// <summary>配置数据区在整包中的起始偏移</summary>
        public const int CFG_DATA_OFFSET = 30;

        /// <summary>PortCfg[0] 在整包中的偏移（= 30+74，紧接 HWCfg 之后）</summary>
        public const int PORTCFG0_OFFSET = CFG_DATA_OFFSET + 74; // 104

        /// <summary>PortCfg[1] 在整包中的偏移（= 30+74+65）</summary>
        public const int PORTCFG1_OFFSET = CFG_DATA_OFFSET + 74 + 65; // 169

        // ========== 命令码 ==========
        public const byte NET_MODULE_CMD_SET = 0x01;
        public const byte NET_MODULE_CMD_GET = 0x02;
        public const byte NET_MODULE_CMD_RESET = 0x03;
        public const byte NET_MODULE_CMD_SEARCH = 0x04;
        public const byte NET_MODULE_CMD_SET_BAUD = 0x09;

        /// <summary>
        /// Each acknowledgement code is its command code with the high bit set, e.g. SET 0x01 →
        /// 0x81 and SET_BAUD 0x09 → 0x89; parseIns dispatches on these values.
        /// </summary>
        public const byte NET_MODULE_ACK_SET = 0x81;
        public const byte NET_MODULE_ACK_GET = 0x82;
        public const byte NET_MODULE_ACK_RESET = 0x83;
        public const byte NET_MODULE_ACK_SEARCH = 0x84;
        public const byte NET_MODULE_ACK_SET_BAUD = 0x89;

        /// <summary>设置失败回复</summary>
        public const byte NET_MODULE_NAK_SEARCH = 0xC0;
        public const byte NET_MODULE_NAK_SET = 0xC1;
        public const byte NET_MODULE_NAK_GET = 0xC2;

        // ========== 工作模式 ==========
        public const byte NET_MODULE_TYPE_TCP_S = 0x00;
        public const byte NET_MODULE_TYPE_TCP_C = 0x01;
        public const byte NET_MODULE_TYPE_UDP_S = 0x02;
        public const byte NET_MODULE_TYPE_UDP_C = 0x03;

        // ========== 校验位 ==========
        public const byte NET_MODULE_VERIFY_NULL = 0x04;
        public const byte NET_MODULE_VERIFY_ODD = 0x00;
        public const byte NET_MODULE_VERIFY_EVEN = 0x01;
        public const byte NET_MODULE_VERIFY_MARK = 0x02;
        public const byte NET_MODULE_VERIFY_SPACE = 0x03;

        // ========== 设备标识 ==========
        /// <summary>CH9121 设备类型（0x30，aux = 0x01）</summary>
        public const byte CH9121_DEV_TYPE = 0x30;
        public const byte CH9121_DEV_AUX_TYPE = 0x01;
        public const byte CH9121_DEV_HARDWARE_VER = 0x02;
        public const byte CH9121_DEV_SOFTWARE_VER = 0x02;

        public const byte CH9121_DevType = 33;                      // 0x21
        public const byte CH9121_AuxDevType = 33;                   // 0x21
        public const byte CH9121_DevbIndex = 1;                     // 0x01
        public const byte CH9121_DevHardwareVer = 2;                // 0x02
        public const byte CH9121_SoftwareVer = 2;                   // 0x02
        public const byte CH9121_VER = 34;
        // ========== CH9121配置内容 ==========

        /// <summary>
        /// CH9121配置
        /// </summary>
        public class _NET_COMM
        {
            /// <summary>
            /// The fields follow the section order that BuildPacket writes, from the 16-byte flag
            /// to the 255-byte data area, though none of the shown methods read or write this
            /// class.
            /// </summary>
            public byte cmd;
            public byte len;
            public byte[] flag = new byte[16];
            public byte[] id = new byte[6];
            public byte[] pcid = new byte[6];
            public byte[] data = new byte[NET_MODULE_DATA_LENGTH];
        }

        /// <summary>
        /// CH9121 设备硬件配置（LENGTH = 74，位于整包 data[30..]）
        /// </summary>
        public class _DEVICEHW_CONFIG
        {
            /// <summary>
            /// Field order here does not matter, because ToBytes and FromBytes place every field at
            /// an explicit offset; the name lands at bytes 5..25, after the five single-byte
            /// identifiers.
            /// </summary>
            public byte[] szModulename = new byte[21]; // [5..25]  设备名字
            public byte bDevType;       // [0]  设备类型
            public byte bAuxDevType;    // [1]  辅助设备类型
            public byte bIndex;         // [2]  串口编号
            public byte bDevHardwareVer;// [3]  硬件版本
            public byte bDevSoftwareVer;// [4]  应用软件版本
            public byte[] bDevMAC = new byte[6];    // [26..31] 设备 MAC
            public byte[] bDevIP = new byte[4];     // [32..35] 设备 IP
            public byte[] bDevGWIP = new byte[4];   // [36..39] 设备网关
            public byte[] bDevIPMask = new byte[4]; // [40..43] 子网掩码
            public byte bDhcpEnable;            // [44]     DHCP 标志
            public ushort breserved1;            // [45..46] 预留（按小端读）
            public byte[] breserved2 = new byte[8];// [47..54] 预留
            public byte breserved3;             // [55]     预留
            public byte[] breserved4 = new byte[8];// [56..63] 预留
            public byte breserved5;             // [64]     预留
            public byte bComcfgEn;             // [65]     COM 配置使能状态
            public byte[] breserved6 = new byte[8];// [66..73] 预留
            /// <summary>
            /// bFirmwareVer and isOK are not part of the 74 serialized bytes; only
            /// getNetSearchConfig sets the firmware byte, and FromBytes sets isOK.
            /// </summary>
            public byte bFirmwareVer;           // 搜索应答中的固件版本号
            public bool isOK;

            public const int LENGTH = 74; // HWCfg 字节数

            /// <summary>
            /// Writes exactly 74 bytes starting at off, so buf must hold at least off + 74 bytes.
            /// Each array field must be at least its declared length, or Array.Copy throws.
            /// </summary>
            public void ToBytes(byte[] buf, int off)
            {
                buf[off + 0] = bDevType;
                buf[off + 1] = bAuxDevType;
                buf[off + 2] = bIndex;
                buf[off + 3] = bDevHardwareVer;
                buf[off + 4] = bDevSoftwareVer;
                Array.Copy(szModulename, 0, buf, off + 5, 21);
                Array.Copy(bDevMAC, 0, buf, off + 26, 6);
                Array.Copy(bDevIP, 0, buf, off + 32, 4);
                Array.Copy(bDevGWIP, 0, buf, off + 36, 4);
                Array.Copy(bDevIPMask, 0, buf, off + 40, 4);
                buf[off + 44] = bDhcpEnable;
                // Stored low byte first, e.g. 0x1234 becomes 0x34 at off+45 and 0x12 at off+46.
                WriteU16LE(buf, off + 45, breserved1);
                Array.Copy(breserved2, 0, buf, off + 47, 8);
                buf[off + 55] = breserved3;
                Array.Copy(breserved4, 0, buf, off + 56, 8);
                buf[off + 64] = breserved5;
                buf[off + 65] = bComcfgEn;
                Array.Copy(breserved6, 0, buf, off + 66, 8);
            }

            /// <summary>
            /// Reverses ToBytes offset for offset without checking any value, and marks the result
            /// isOK even when the bytes are all zero; buf must hold off + 74 bytes.
            /// </summary>
            public static _DEVICEHW_CONFIG FromBytes(byte[] buf, int off)
            {
                var r = new _DEVICEHW_CONFIG();
                r.bDevType = buf[off + 0];
                r.bAuxDevType = buf[off + 1];
                r.bIndex = buf[off + 2];
                r.bDevHardwareVer = buf[off + 3];
                r.bDevSoftwareVer = buf[off + 4];
                Array.Copy(buf, off + 5, r.szModulename, 0, 21);
                Array.Copy(buf, off + 26, r.bDevMAC, 0, 6);
                Array.Copy(buf, off + 32, r.bDevIP, 0, 4);
                Array.Copy(buf, off + 36, r.bDevGWIP, 0, 4);
                Array.Copy(buf, off + 40, r.bDevIPMask, 0, 4);
                r.bDhcpEnable = buf[off + 44];
                r.breserved1 = ReadU16LE(buf, off + 45);
                Array.Copy(buf, off + 47, r.breserved2, 0, 8);
                r.breserved3 = buf[off + 55];
                Array.Copy(buf, off + 56, r.breserved4, 0, 8);
                r.breserved5 = buf[off + 64];
                r.bComcfgEn = buf[off + 65];
                Array.Copy(buf, off + 66, r.breserved6, 0, 8);
                r.isOK = true;
                return r;
            }
        }

        /// <summary>
        /// CH9121 单个 UART 端口配置（每端口 65 字节，data[104] 和 data[169]）
        /// </summary>
        public class _DEVICEPORT_CONFIG
        {
            public byte bIndex;           // [0]   端口索引
            public byte bPortEn;          // [1]   端口使能
            public byte bNetMode;         // [2]   工作模式（TCP/UDP/Server/Client）
            public byte bRandSportFlag;   // [3]   随机本地端口标志
            public ushort wNetPort;        // [4..5] 本地端口（按小端）
            public byte[] bDesIP = new byte[4];       // [6..9]  目的 IP
            public ushort wDesPort;       // [10..11] 目的端口（按小端）
            /// <summary>
            /// Stored as a raw 32-bit little-endian number, e.g. 115200 (0x0001C200) is written as
            /// 00 C2 01 00 at off+12..15.
            /// </summary>
            public uint dBaudRate;        // [12..15] 波特率（实际值，非ENUM索引）
            public byte bDataSize;        // [16]  数据位（5~8）
            public byte bStopBits;        // [17]  停止位（0=1位,1=2位）
            public byte bParity;          // [18]  校验位（NULL/Odd/Even/Mark/Space）
            public byte bPHYChangeHandle; // [19]  PHY 改变处理
            public uint dRxPktlength;     // [20..23] 接收包长（字节）
            public uint dRxPktTimeout;    // [24..27] 接收包超时
            public byte bResv;            // [28]  预留
            public byte bResetCtrl;       // [29]  复位控制
            public byte bDNSFlag;         // [30]  目的域名解析标志
            public byte[] szDomainname = new byte[20]; // [31..50] 目的域名
            public byte[] breserved = new byte[14];    // [51..64] 预留
            public bool isOK;

            public const int LENGTH = 65; // 单端口配置字节数

            /// <summary>
            /// Writes exactly 65 bytes from off; the two-byte and four-byte fields go through the
            /// little-endian helpers, so the byte order does not depend on the host.
            /// </summary>
            public void ToBytes(byte[] buf, int off)
            {
                buf[off + 0] = bIndex;
                buf[off + 1] = bPortEn;
                buf[off + 2] = bNetMode;
                buf[off + 3] = bRandSportFlag;
                WriteU16LE(buf, off + 4, wNetPort);
                Array.Copy(bDesIP, 0, buf, off + 6, 4);
                WriteU16LE(buf, off + 10, wDesPort);
                WriteU32LE(buf, off + 12, dBaudRate);
                buf[off + 16] = bDataSize;
                buf[off + 17] = bStopBits;
                buf[off + 18] = bParity;
                buf[off + 19] = bPHYChangeHandle;
                WriteU32LE(buf, off + 20, dRxPktlength);
                WriteU32LE(buf, off + 24, dRxPktTimeout);
                buf[off + 28] = bResv;
                buf[off + 29] = bResetCtrl;
                buf[off + 30] = bDNSFlag;
                Array.Copy(szDomainname, 0, buf, off + 31, 20);
                Array.Copy(breserved, 0, buf, off + 51, 14);
            }

            /// <summary>
            /// Decodes the same 65-byte layout ToBytes produces; no range checks are made on data
            /// size, parity or mode, and isOK is always set.
            /// </summary>
            public static _DEVICEPORT_CONFIG FromBytes(byte[] buf, int off)
            {
                var r = new _DEVICEPORT_CONFIG();
                r.bIndex = buf[off + 0];
                r.bPortEn = buf[off + 1];
                r.bNetMode = buf[off + 2];
                r.bRandSportFlag = buf[off + 3];
                r.wNetPort = ReadU16LE(buf, off + 4);
                Array.Copy(buf, off + 6, r.bDesIP, 0, 4);
                r.wDesPort = ReadU16LE(buf, off + 10);
                r.dBaudRate = ReadU32LE(buf, off + 12);
                r.bDataSize = buf[off + 16];
                r.bStopBits = buf[off + 17];
                r.bParity = buf[off + 18];
                r.bPHYChangeHandle = buf[off + 19];
                r.dRxPktlength = ReadU32LE(buf, off + 20);
                r.dRxPktTimeout = ReadU32LE(buf, off + 24);
                r.bResv = buf[off + 28];
                r.bResetCtrl = buf[off + 29];
                r.bDNSFlag = buf[off + 30];
                Array.Copy(buf, off + 31, r.szDomainname, 0, 20);
                Array.Copy(buf, off + 51, r.breserved, 0, 14);
                r.isOK = true;
                return r;
            }
        }

        /// <summary>
        /// 完整设备配置区（data[30..233]，共 204 字节）
        /// </summary>
        public class _NET_DEVICE_CONFIG
        {
            /// <summary>
            /// Both port entries are created up front, so ToBytes on a fresh object serializes
            /// zeros instead of hitting a null element.
            /// </summary>
            public _DEVICEHW_CONFIG HWCfg = new _DEVICEHW_CONFIG();
            public _DEVICEPORT_CONFIG[] PortCfg = new _DEVICEPORT_CONFIG[2]
            {
                new _DEVICEPORT_CONFIG(),
                new _DEVICEPORT_CONFIG()
            };
            public bool isOK;

            /// <summary>
            /// 74 + 2 × 65 = 204, the same value as MODULE_CFG_LEN_NEW, which getSetIns writes into
            /// the packet's length byte.
            /// </summary>
            public const int LENGTH = 204; // HWCfg(74) + PortCfg(65)×2

            /// <summary>
            /// Lays out the hardware block at off, port 0 at off + 74 and port 1 at off + 139. With
            /// off = 30 these give 104 and 169, matching PORTCFG0_OFFSET and PORTCFG1_OFFSET.
            /// </summary>
            public void ToBytes(byte[] buf, int off)
            {
                HWCfg.ToBytes(buf, off);
                PortCfg[0].ToBytes(buf, off + _DEVICEHW_CONFIG.LENGTH);
                PortCfg[1].ToBytes(buf, off + _DEVICEHW_CONFIG.LENGTH + _DEVICEPORT_CONFIG.LENGTH);
            }

            /// <summary>
            /// Needs off + 204 bytes in buf; each sub-block is decoded independently by its own
            /// FromBytes, and the result is marked isOK.
            /// </summary>
            public static _NET_DEVICE_CONFIG FromBytes(byte[] buf, int off)
            {
                var r = new _NET_DEVICE_CONFIG();
                r.HWCfg = _DEVICEHW_CONFIG.FromBytes(buf, off);
                r.PortCfg[0] = _DEVICEPORT_CONFIG.FromBytes(buf, off + _DEVICEHW_CONFIG.LENGTH);
                r.PortCfg[1] = _DEVICEPORT_CONFIG.FromBytes(buf, off + _DEVICEHW_CONFIG.LENGTH + _DEVICEPORT_CONFIG.LENGTH);
                r.isOK = true;
                return r;
            }
        }

        // 实例成员
        public _CH9121T_ins CH9121T_Ins;

        /// <summary>
        /// Before any reply is parsed these hold fresh zeroed objects with isOK false. parseIns
        /// replaces the search, read and whole-device fields with new objects instead of changing
        /// them in place.
        /// </summary>
        public _DEVICEHW_CONFIG CH9121T_NetSearchConfig = new _DEVICEHW_CONFIG();
        public _DEVICEHW_CONFIG CH9121T_NetReadConfig = new _DEVICEHW_CONFIG();
        public _DEVICEHW_CONFIG CH9121T_NetWriteConfig = new _DEVICEHW_CONFIG();
        public _DEVICEPORT_CONFIG CH9121T_Port_1_ReadConfig = new _DEVICEPORT_CONFIG();
        public _DEVICEPORT_CONFIG CH9121T_Port_2_ReadConfig = new _DEVICEPORT_CONFIG();
        public _DEVICEPORT_CONFIG CH9121T_Port_1_WriteConfig = new _DEVICEPORT_CONFIG();
        public _DEVICEPORT_CONFIG CH9121T_Port_2_WriteConfig = new _DEVICEPORT_CONFIG();
        /// <summary>最近一次解析的完整设备配置</summary>
        public _NET_DEVICE_CONFIG CH9121T_NetDeviceConfig = new _NET_DEVICE_CONFIG();

        // ========== 静态成员 ==========

        /// <summary>网络模块指定设置命令固定标识：
        /// CH9121T_CONFIG_HEAD.Length = 16</summary>
        public static readonly byte[] CH9121T_CONFIG_HEAD =
            Encoding.ASCII.GetBytes("CH9121_CFG_FLAG\0");

        // ========== 指令生成 ==========

        /// <summary>按 cmd 和 MAC 构造标准网络通信包</summary>
        private static byte[] BuildPacket(byte cmd, byte[] mac, byte[] pcMac)
        {
            // The buffer starts zero-filled, so the length byte 29 and the data area stay 0 unless
            // the caller sets them. A null MAC leaves its six bytes zero, and a MAC longer than
            // six bytes is cut to its first six.
            var buf = new byte[NET_COMM_LENGTH];
            Array.Copy(CH9121T_CONFIG_HEAD, 0, buf, 0, 16);
            buf[16] = cmd;
            if (mac != null) Array.Copy(mac, 0, buf, 17, Math.Min(mac.Length, 6));
            if (pcMac != null) Array.Copy(pcMac, 0, buf, 23, Math.Min(pcMac.Length, 6));
            return buf;
        }

        /// <summary>生成指定类型指令（无 MAC 版本）</summary>
        public _CH9121T_ins getIns(byte insType)
        {
            // Passes null for both MACs, so bytes 17..28 of the packet stay zero.
            return getIns(insType, null, null);
        }

        /// <summary>生成 0x02/0x03/0x04 指令</summary>
        public _CH9121T_ins getIns(byte insType, byte[] mac, byte[] pcMac = null)
        {
            // Only GET, RESET and SEARCH need nothing beyond the header, so only they are built
            // here. SET and SET_BAUD carry data and are refused, pointing the caller to their own
            // builders.
            switch (insType)
            {
                case NET_MODULE_CMD_GET:
                case NET_MODULE_CMD_RESET:
                case NET_MODULE_CMD_SEARCH:
                    var newIns = new _CH9121T_ins(BuildPacket(insType, mac, pcMac));
                    CH9121T_Ins = newIns;
                    return newIns;
                case NET_MODULE_CMD_SET:
                    throw new ArgumentException("配置指令(0x01)请使用 getSetIns(...)");
                case NET_MODULE_CMD_SET_BAUD:
                    throw new ArgumentException("配置波特率指令(0x09)请使用 getSetBaudIns(...)");
                default:
                    throw new ArgumentException($"无效指令类型: 0x{insType:X2}");
            }
        }

        /// <summary>生成 0x01 配置写入指令（204 字节配置 + MAC）</summary>
        public _CH9121T_ins getSetIns(byte[] mac, byte[] pcMac, _NET_DEVICE_CONFIG cfg)
        {
            // Fails fast on a null config, before any packet is built or CH9121T_Ins is replaced.
            if (cfg == null)
                throw new ArgumentNullException(nameof(cfg));
            var buf = BuildPacket(NET_MODULE_CMD_SET, mac, pcMac);
            // 将配置写入 data[30..233]
            buf[29] = MODULE_CFG_LEN_NEW; // [29] = 204，告诉模块配置长度
            // The 204 config bytes occupy 30..233; bytes 234..284 of the data area stay zero from
            // BuildPacket.
            cfg.ToBytes(buf, CFG_DATA_OFFSET);
            var ins = new _CH9121T_ins(buf);
            CH9121T_Ins = ins;
            return ins;
        }

        /// <summary>生成 0x09 波特率配置指令</summary>
        public _CH9121T_ins getSetBaudIns(byte[] mac, uint baudRate)
        {
            var buf = BuildPacket(NET_MODULE_CMD_SET_BAUD, mac, null);
            // No PC MAC is passed, so bytes 23..28 stay zero; e.g. baudRate 9600 (0x2580) yields
            // data bytes 80 25 00 00.
            buf[29] = 4; // 数据长度 = 4 字节（一个 uint 波特率值）
            WriteU32LE(buf, CFG_DATA_OFFSET, baudRate); // 波特率值写在 data[30..33]
            var ins = new _CH9121T_ins(buf);
            CH9121T_Ins = ins;
            return ins;
        }

        // ========== 应答解析 ==========

        private static void CheckHeader(byte[] inData, byte expectAck)
        {
            // Reads bytes 0..16 without a length check, so callers must first ensure at least 17
            // bytes, as both parse methods do.
            for (int i = 0; i < 16; i++)
                if (inData[i] != CH9121T_CONFIG_HEAD[i])
                    throw new ArgumentException("数据包固定头错误");
            if (inData[16] != expectAck)
                throw new ArgumentException(
                    $"应答命令码错误: 期望0x{expectAck:X2}, 实际0x{inData[16]:X2}");
        }

        /// <summary>解析搜索应答（0x84）</summary>
        public _NET_DEVICE_CONFIG getNetSearchConfig(byte[] inData, int inDataLen)
        {
            // 43 bytes cover the header, the IP at 30..33, the 8-byte name at 34..41 and one byte
            // after it.
            if (inData == null || inDataLen < 43)
                throw new ArgumentException("搜索应答数据长度不足(至少43字节)");
            CheckHeader(inData, NET_MODULE_ACK_SEARCH);

            var cfg = new _NET_DEVICE_CONFIG();

            // 搜索应答整包偏移：
            //   [17..22] = 设备 MAC
            //   [29]     = 数据长度
            //   [30..33] = 设备 IP
            //   [34..41] = 设备名称（8字节）
            //   [30 + 数据长度] = 固件版本
            Array.Copy(inData, 17, cfg.HWCfg.bDevMAC, 0, 6);
            Array.Copy(inData, CFG_DATA_OFFSET, cfg.HWCfg.bDevIP, 0, 4);
            Array.Copy(inData, 34, cfg.HWCfg.szModulename, 0, 8);
            // The firmware byte's position depends on the reply's own length byte: with dataLen 12
            // it is read from index 42, and only if inDataLen is at least 43; otherwise it stays
            // 0.
            byte dataLen = inData[29];
            if (inDataLen > CFG_DATA_OFFSET + dataLen)
                cfg.HWCfg.bFirmwareVer = inData[CFG_DATA_OFFSET + dataLen];

            cfg.HWCfg.isOK = true;
            cfg.isOK = true;
            return cfg;
        }

        /// <summary>解析读取配置应答（0x81 / 0x82）</summary>
        public _NET_DEVICE_CONFIG getNetReadConfig(byte[] inData, int inDataLen,
                                                    byte expectAck = NET_MODULE_ACK_GET)
        {
            // 30 + 204 = 234 bytes must be present, enough for the header plus all three config
            // blocks at their fixed offsets.
            if (inData == null || inDataLen < CFG_DATA_OFFSET + MODULE_CFG_LEN_NEW)
                throw new ArgumentException("获取配置应答数据长度不足(至少234字节)");
            // expectAck lets the same parser accept both SET and GET replies, since both carry the
            // full 204-byte config.
            CheckHeader(inData, expectAck);

            var cfg = new _NET_DEVICE_CONFIG();
            cfg.HWCfg = _DEVICEHW_CONFIG.FromBytes(inData, CFG_DATA_OFFSET);
            cfg.PortCfg[0] = _DEVICEPORT_CONFIG.FromBytes(inData, PORTCFG0_OFFSET);
            cfg.PortCfg[1] = _DEVICEPORT_CONFIG.FromBytes(inData, PORTCFG1_OFFSET);
            cfg.isOK = true;
            return cfg;
        }

        /// <summary>统一分发解析控制应答（返回 ACK 命令码）</summary>
        public byte parseIns(byte[] inData, int inDataLen)
        {
            // Short packets, a wrong flag and unknown codes all return 0 instead of throwing. The
            // ACK branches can still throw ArgumentException through the parse methods, for
            // example a 0x82 reply shorter than 234 bytes.
            if (inData == null || inDataLen < 17)
                return 0;
            for (int i = 0; i < 16; i++)
                if (inData[i] != CH9121T_CONFIG_HEAD[i])
                    return 0;
            byte ack = inData[16];
            switch (ack)
            {
                case NET_MODULE_ACK_SEARCH:
                    // Only the hardware part of a search reply is kept; its MAC, IP, name and
                    // firmware byte are the only fields set.
                    CH9121T_NetSearchConfig = getNetSearchConfig(inData, inDataLen).HWCfg;
                    break;
                case NET_MODULE_ACK_SET:
                case NET_MODULE_ACK_GET:
                    // The ack code itself is passed as expectAck, so CheckHeader's command check
                    // always passes here and only the length and flag are enforced.
                    var cfg = getNetReadConfig(inData, inDataLen, ack);
                    CH9121T_NetReadConfig = cfg.HWCfg;
                    CH9121T_Port_1_ReadConfig = cfg.PortCfg[0];
                    CH9121T_Port_2_ReadConfig = cfg.PortCfg[1];
                    CH9121T_NetDeviceConfig = cfg;
                    break;
                // Failure replies and the reset and baud acknowledgements carry no config, so they
                // return their code without touching any stored configuration.
                case NET_MODULE_NAK_SEARCH:
                case NET_MODULE_NAK_SET:
                case NET_MODULE_NAK_GET:
                case NET_MODULE_ACK_RESET:
                case NET_MODULE_ACK_SET_BAUD:
                    break;
                default:
                    return 0;
            }
            return ack;
        }

        // ========== 字段读写辅助 ==========

        private static ushort ReadU16LE(byte[] b, int off) =>
            (ushort)(b[off] | (b[off + 1] << 8));

        /// <summary>
        /// Inverse of ReadU16LE: e.g. 50000 (0xC350) is written as 0x50 then 0xC3.
        /// </summary>
        private static void WriteU16LE(byte[] b, int off, ushort v)
        {
            b[off] = (byte)(v & 0xFF);
            b[off + 1] = (byte)(v >> 8);
        }

        /// <summary>
        /// Combines four bytes low first; e.g. 00 C2 01 00 reads back as 115200. The int result of
        /// the shifts is cast to uint, so a top byte of 0x80 or more still yields the correct
        /// unsigned value.
        /// </summary>
        private static uint ReadU32LE(byte[] b, int off) =>
            (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24));

        /// <summary>
        /// Masks each shifted byte, writing bits 0–7, 8–15, 16–23 and 24–31 to off..off+3 in that
        /// order.
        /// </summary>
        private static void WriteU32LE(byte[] b, int off, uint v)
        {
            b[off] = (byte)(v & 0xFF);
            b[off + 1] = (byte)((v >> 8) & 0xFF);
            b[off + 2] = (byte)((v >> 16) & 0xFF);
            b[off + 3] = (byte)((v >> 24) & 0xFF);
        }

        // ========== 静态工具方法 ==========

        /// <summary>4字节IP → 点分十进制字符串</summary>
        public static string ByteToIP(byte[] ip)
        {
            // Returns an empty string instead of throwing for null or short input, and ignores any
            // bytes beyond the fourth.
            if (ip == null || ip.Length < 4) return "";
            return $"{ip[0]}.{ip[1]}.{ip[2]}.{ip[3]}";
        }

        /// <summary>点分十进制字符串 → 4字节IP</summary>
        public static byte[] IPToByte(string ipStr)
        {
            var parts = ipStr.Trim().Split('.');
            if (parts.Length != 4)
                throw new ArgumentException($"IP地址格式错误: {ipStr}");
            var ip = new byte[4];
            for (int i = 0; i < 4; i++)
                if (!byte.TryParse(parts[i], out ip[i]))
                    throw new ArgumentException($"IP地址格式错误: {ipStr}");
            return ip;
        }

        /// <summary>6字节MAC → XX:XX:XX:XX:XX:XX 格式字符串</summary>
        public static string ByteToMAC(byte[] mac)
        {
            // Only the first six bytes are formatted, as upper-case hex pairs, e.g. 02 1A … →
            // "02:1A:…"; shorter or null input gives "".
            if (mac == null || mac.Length < 6) return "";
            return string.Join(":", mac.Take(6).Select(b => b.ToString("X2")));
        }

        /// <summary>XX:XX:XX:XX:XX:XX 或 XX-XX-XX-XX-XX-XX → 6字节MAC</summary>
        public static byte[] MACToByte(string macStr)
        {
            // Colons and dashes are both treated as separators, so mixed forms such as
            // "AA-BB:CC-DD:EE-FF" are accepted. Each part is parsed as hex and throws if it is not
            // a valid byte.
            var parts = macStr.Trim().Split(':', '-');
            if (parts.Length != 6)
                throw new ArgumentException($"MAC地址格式错误: {macStr}");
            var mac = new byte[6];
            for (int i = 0; i < 6; i++)
                mac[i] = Convert.ToByte(parts[i], 16);
            return mac;
        }

        /// <summary>去尾部 \0 后转字符串（Packet_Flag 等固定头）</summary>
        public static string ByteToString(byte[] buf)
        {
            // Stops at the first zero byte, so for the packet flag the trailing \0 is dropped;
            // with no zero byte the whole array is decoded.
            int len = Array.IndexOf(buf, (byte)0);
            if (len < 0) len = buf.Length;
            return Encoding.ASCII.GetString(buf, 0, len);
        }

        /// <summary>字符串 → 固定长度字节（超出部分丢弃，剩余补0）</summary>
        public static void StringToByte(string s, byte[] buf)
        {
            // Copies at most buf.Length − 1 bytes after clearing, so the last byte always stays 0;
            // e.g. a 21-byte name buffer holds at most 20 characters. A null string clears buf.
            Array.Clear(buf, 0, buf.Length);
            var b = Encoding.ASCII.GetBytes(s ?? "");
            Array.Copy(b, 0, buf, 0, Math.Min(b.Length, buf.Length - 1));
        }

        // ========== 内部类 ==========

        public class _CH9121T_ins
        {
            /// <summary>
            /// length is set from the same size as data in both constructors, so the two stay equal
            /// unless a caller changes one.
            /// </summary>
            public byte[] data;
            public int length;

            public _CH9121T_ins(int dataLength)
            {
                data = new byte[dataLength];
                length = dataLength;
            }

            /// <summary>从已构建好的完整包创建（Data.Length 即为有效长度）</summary>
            public _CH9121T_ins(byte[] packet)
            {
                // The packet array is stored by reference, not copied, so later writes to it show
                // through data.
                data = packet;
                length = packet.Length;
            }
        }
    }
}
