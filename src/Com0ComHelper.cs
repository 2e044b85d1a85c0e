/*
 * Lists the serial ports present on the machine and separates virtual ports, such as com0com
 * pairs, from physical ones. BuildSerialPortsInfo starts from the port names the .NET serial API
 * reports and adds WMI details where it can match them. ClassifyPorts and GetCom0ComPairs then
 * work on that list. Both decide whether a port is virtual by looking for keywords in its
 * descriptive text. GetCom0ComPairs also groups those ports by an index and pairs them within each
 * group.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ralviVan
{
    internal static class Com0ComHelper
    {
        public static List<Form1.SerialPortInfo> BuildSerialPortsInfo()
        {
            var list = new List<Form1.SerialPortInfo>();

            // 1. 使用 .NET 获取串口名列表（例如 COM3, COM4）
            var names = SerialPort.GetPortNames() ?? Array.Empty<string>();
            // Every name the system reports gets an entry first, so the list is complete even when
            // the WMI query below fails.
            foreach (var n in names)
            {
                list.Add(new Form1.SerialPortInfo
                {
                    PortName = n,
                    DeviceID = n
                });
            }

            // 2. 使用 WMI 获取更详细信息（Caption、PNP ID、描述等）
            try
            {
                // Any WMI failure is swallowed by the catch below, leaving the name-only entries;
                // each ManagementObject is disposed through the nested using.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
                using (var results = searcher.Get())
                foreach (ManagementObject mo in results)
                using (mo)
                {
                    string deviceId = mo["DeviceID"]?.ToString() ?? "";
                    string name = mo["Name"]?.ToString() ?? "";
                    string caption = mo["Caption"]?.ToString() ?? "";
                    string description = mo["Description"]?.ToString() ?? "";
                    string pnpId = mo["PNPDeviceID"]?.ToString() ?? "";

                    // 先按 COMx 从已有列表里匹配
                    Form1.SerialPortInfo existing = null;
                    // An exact, case-insensitive match of the WMI DeviceID against a port name is
                    // tried first.
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        existing = list.FirstOrDefault(t =>
                            string.Equals(t.PortName, deviceId, StringComparison.OrdinalIgnoreCase));
                    }

                    // 再尝试从 Name / Caption 中解析 COMx（兜底逻辑）
                    if (existing == null)
                    {
                        string combined = name + " " + caption;

                        // The fallback takes the first COMn found in Name and Caption, e.g. "USB
                        // Serial Port (COM5)" gives COM5; the greedy digits keep COM10 from
                        // matching as COM1.
                        var m = Regex.Match(
                            combined,
                            @"COM\d+",
                            RegexOptions.IgnoreCase);

                        if (m.Success)
                        {
                            string comFromText = m.Value;
                            existing = list.FirstOrDefault(t =>
                                string.Equals(t.PortName, comFromText, StringComparison.OrdinalIgnoreCase));
                        }
                    }

                    // A matched entry has all five fields overwritten, including DeviceID, which
                    // can become empty when the match came from the text.
                    if (existing != null)
                    {
                        // 如果已经有这个 COM 口，就更新信息
                        existing.DeviceID = deviceId;
                        existing.Name = name;
                        existing.Caption = caption;
                        existing.Description = description;
                        existing.PnpDeviceID = pnpId;
                    }
                    else if (!string.IsNullOrEmpty(deviceId))
                    {
                        // 完全找不到的话，用设备 ID 兜底建一项（比如某些特殊端口）
                        list.Add(new Form1.SerialPortInfo
                        {
                            PortName = deviceId,
                            DeviceID = deviceId,
                            Name = name,
                            Caption = caption,
                            Description = description,
                            PnpDeviceID = pnpId
                        });
                    }
                }
            }
            catch
            {
                // 读取 WMI 失败就忽略，完全使用 SerialPort.GetPortNames 的结果
            }

            return list;
        }

        /// <summary>
        /// A port counts as virtual when its combined Caption, Description, PnpDeviceID and
        /// Manufacturer text contains any of the four keywords; every other port goes to the serial
        /// list.
        /// </summary>
        public static void ClassifyPorts(List<Form1.SerialPortInfo> totalSerialPortsInfo, out string[] appcom0comName, out string[] appSerialName)
        {
            var comList = new List<string>();
            var serialList = new List<string>();

            foreach (var info in totalSerialPortsInfo)
            {
                // Lower-casing the text makes the keyword test case-insensitive; null fields
                // concatenate as empty strings.
                var fullText = (info.Caption + " " + info.Description + " " + info.PnpDeviceID + " " + info.Manufacturer).ToLowerInvariant();
                if (fullText.Contains("cnc") || fullText.Contains("com0com") || fullText.Contains("hhd") || fullText.Contains("virtual"))
                {
                    comList.Add(info.PortName);
                }
                else
                {
                    serialList.Add(info.PortName);
                }
            }

            // Entries with a null or empty PortName are dropped from both outputs.
            appcom0comName = comList.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            appSerialName = serialList.Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }

        public static List<(string Port1, string Port2, Form1.SerialPortInfo Info1, Form1.SerialPortInfo Info2)> GetCom0ComPairs(List<Form1.SerialPortInfo> totalSerialPortsInfo)
        {
            var pairs = new List<(string, string, Form1.SerialPortInfo, Form1.SerialPortInfo)>();

            // 识别是否为 com0com 等虚拟口
            var com0comPorts = totalSerialPortsInfo.Where(info =>
            {
                // Virtual detection here also reads Name and adds "vserial" to the keywords used
                // by ClassifyPorts.
                string desc = info.Caption + " " + info.Name + " " + info.Description + " " + info.PnpDeviceID;
                return desc.IndexOf("com0com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       desc.IndexOf("cnc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       desc.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       desc.IndexOf("vserial", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       desc.IndexOf("hhd", StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();

            // With no virtual ports the empty list is returned at once.
            if (com0comPorts.Count == 0)
                return pairs;

            // 按 index 尝试分组（com0com 一般是 CNCA/CNCB 或 COM0COM0/1 形式）
            var groups = new Dictionary<string, List<Form1.SerialPortInfo>>(StringComparer.OrdinalIgnoreCase);
            // Group 2 captures the digits after the first matching keyword, so text containing
            // "CNCA3" and text containing "CNCB3" both yield index "3" and land in one group.
            Regex indexRegex = new Regex(@"(cnca|cncb|com0com)[^\d]*(\d+)", RegexOptions.IgnoreCase);

            foreach (var info in com0comPorts)
            {
                string idx = null;
                string text = info.Caption + " " + info.Name + " " + info.PnpDeviceID;
                Match m = indexRegex.Match(text);
                if (m.Success)
                {
                    idx = m.Groups[2].Value;
                }
                else
                {
                    // 退而求其次，用 PNP 路径中的编号
                    if (!string.IsNullOrEmpty(info.PnpDeviceID))
                    {
                        // Without a keyword match, the first segment of the PNP ID, lower-cased,
                        // becomes the key. An ID like "ROOT\PORTS\0000" gives "root", so all such
                        // ports share one group.
                        var parts = info.PnpDeviceID.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 1)
                            idx = parts[0].ToLowerInvariant();
                    }
                }

                // Ports that produce neither an index nor a PNP segment are left out of every
                // group and never paired.
                if (!string.IsNullOrEmpty(idx))
                {
                    if (!groups.ContainsKey(idx))
                        groups[idx] = new List<Form1.SerialPortInfo>();
                    groups[idx].Add(info);
                }
            }

            // 每组里：两个 COMx 成对
            foreach (var kv in groups)
            {
                var list = kv.Value;
                // Members are paired in list order, (0,1), (2,3) and so on; an odd last member has
                // no partner and is skipped.
                for (int i = 0; i + 1 < list.Count; i += 2)
                {
                    pairs.Add((list[i].PortName, list[i + 1].PortName, list[i], list[i + 1]));
                }
            }

            return pairs;
        }
    }
}
