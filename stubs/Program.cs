// 替身（stand-in）：CH9121T 网络串口模块不是本机上的设备。本程序在 127.0.0.1:50000 上模拟一个或多个模块，
// 按 CH9121T 配置协议应答（应答发往发送方地址的 60000 端口），供开发时试用主程序。
// 用法：dotnet run --project stubs -- [模块数量，默认 1]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Each packet of at least 34 bytes starting with the header goes to Answer once per module, and
// each non-null reply goes to the sender's address on port 60000; search (0x04) is answered by
// every module, other commands only by the one whose MAC matches bytes 17–22.
int count = args.Length > 0 ? int.Parse(args[0]) : 1;
var head = Encoding.ASCII.GetBytes("CH9121_CFG_FLAG\0");

// ========== 模块状态：MAC + 204 字节配置区（HWCfg 74 + 2 × 端口 65） ==========
var modules = new List<(byte[] Mac, byte[] Cfg)>();
for (int i = 0; i < count; i++)
{
    var mac = new byte[] { 0x02, 0x91, 0x21, 0x00, 0x00, (byte)(i + 1) };
    var cfg = new byte[204];
    Encoding.ASCII.GetBytes($"CH9121T-{i + 1}").CopyTo(cfg, 5);      // [5..25] 名称
    mac.CopyTo(cfg, 26);                                               // [26..31] MAC
    new byte[] { 192, 168, 1, (byte)(200 + i) }.CopyTo(cfg, 32);       // [32..35] IP
    new byte[] { 255, 255, 255, 0 }.CopyTo(cfg, 40);                   // [40..43] 子网掩码
    cfg[74] = 0;                                                       // 端口1 bIndex
    cfg[74 + 65] = 1;                                                  // 端口2 bIndex
    modules.Add((mac, cfg));
}

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 50000));
Console.WriteLine($"CH9121T 替身：{count} 个模块，监听 127.0.0.1:50000");
while (true)
{
    var from = new IPEndPoint(IPAddress.Any, 0);
    var packet = udp.Receive(ref from);
    if (packet.Length < 34 || !packet.Take(16).SequenceEqual(head))
        continue;
    foreach (var (mac, cfg) in modules)
    {
        var reply = Answer(packet, mac, cfg);
        if (reply != null)
            udp.Send(reply, reply.Length, new IPEndPoint(from.Address, 60000));
    }
}

// ========== 应答 ==========

// 返回一个模块对请求的应答；请求是发给别的模块的则返回 null
byte[] Answer(byte[] p, byte[] mac, byte[] cfg)
{
    byte cmd = p[16];
    if (cmd != 0x04 && !p.Skip(17).Take(6).SequenceEqual(mac))
        return null;
    var r = new byte[285];
    head.CopyTo(r, 0);
    mac.CopyTo(r, 17);
    switch (cmd)
    {
        case 0x04: // 搜索：IP、名称前 8 字节，数据区后一个字节为固件版本
            r[16] = 0x84;
            r[29] = 12;
            Array.Copy(cfg, 32, r, 30, 4);
            Array.Copy(cfg, 5, r, 34, 8);
            r[42] = 0x05;
            break;
        case 0x02: // 读取配置
            r[16] = 0x82;
            r[29] = 204;
            cfg.CopyTo(r, 30);
            break;
        case 0x01: // 写入配置：长度不是 204 则失败
            if (p[29] != 204 || p.Length < 234)
            {
                r[16] = 0xC1;
                break;
            }
            Array.Copy(p, 30, cfg, 0, 204);
            r[16] = 0x81;
            r[29] = 204;
            cfg.CopyTo(r, 30);
            break;
        case 0x03: // 复位
            r[16] = 0x83;
            break;
        case 0x09: // 设置波特率：存入端口1
            Array.Copy(p, 30, cfg, 74 + 12, 4);
            r[16] = 0x89;
            break;
        default:
            return null;
    }
    return r;
}
