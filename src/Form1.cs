/*
 * Builds a WinForms window that lists this machine's serial ports and configures CH9121T modules
 * over UDP. Each refresh reads ports through Com0ComHelper and splits them into physical names,
 * virtual names and virtual pairs. Module buttons build instruction packets with the shared ch9121
 * object and send them to one endpoint taken from the app settings. ReceiveLoop passes every
 * datagram to HandleReply, which lets ch9121 parse it and then copies the parsed search result or
 * configuration into the list view and the FieldSet controls. Writing needs an earlier read of the
 * same module, because BuildWriteIns starts from the configuration ch9121 last stored and overlays
 * the field values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ralviVan
{
    /// <summary>
    /// 主窗口：左侧为串口列表与模块列表，右侧为所选 CH9121T 模块的设备与端口配置。
    /// </summary>
    partial class Form1 : Form
    {
        /// <summary>串口信息（SerialPort.GetPortNames 与 WMI 合并而来）</summary>
        public class SerialPortInfo
        {
            /// <summary>
            /// PortName is the name shown in every list; the classification test expects
            /// ClassifyPorts to leave out an entry whose PortName is empty.
            /// </summary>
            public string PortName { get; set; }
            public string DeviceID { get; set; }
            public string Name { get; set; }
            public string Caption { get; set; }
            public string Description { get; set; }
            public string PnpDeviceID { get; set; }
            public string Manufacturer { get; set; }
        }

        // ========== 串口 ==========
        private List<SerialPortInfo> totalSerialPortsInfo;
        /// <summary>
        /// Both arrays are replaced on every refresh through ClassifyPorts' out parameters: virtual
        /// names here, physical names in appSerialName.
        /// </summary>
        private string[] appcom0comName;
        private string[] appSerialName;
        private readonly ListBox lstSerial = new ListBox { Bounds = new Rectangle(10, 40, 145, 110) };
        private readonly ListBox lstCom0com = new ListBox { Bounds = new Rectangle(165, 40, 145, 110) };
        private readonly ListBox lstPairs = new ListBox { Bounds = new Rectangle(10, 175, 300, 80) };

        // ========== 模块 ==========
        private readonly CH9121T ch9121 = new CH9121T();
        /// <summary>
        /// Null until StartUdp binds it and null again after the form closes; ReceiveLoop stops and
        /// Send refuses while it is null.
        /// </summary>
        private UdpClient udp;
        /// <summary>
        /// Every command goes to this one endpoint, search included, so a search reaches only what
        /// that address reaches; EnableBroadcast lets it be a broadcast address.
        /// </summary>
        private IPEndPoint moduleEndPoint;
        /// <summary>
        /// Each row's Name is the MAC text made by ByteToMAC; ShowSearchResult finds rows by it and
        /// SendToSelected turns it back into bytes with MACToByte.
        /// </summary>
        private readonly ListView lvDevices = new ListView
        {
            Bounds = new Rectangle(10, 20, 300, 220), View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false
        };
        /// <summary>
        /// Parsed with uint.Parse only when the baud button is clicked; the parse runs inside
        /// SendToSelected's build call, so bad text is reported there instead of being thrown from
        /// the handler.
        /// </summary>
        private readonly TextBox txtBaud = new TextBox { Bounds = new Rectangle(60, 287, 90, 24), Text = "115200" };
        /// <summary>
        /// Shared by all handlers; each message replaces the one before.
        /// </summary>
        private readonly Label lblStatus = new Label { Bounds = new Rectangle(10, 668, 980, 24) };
        /// <summary>
        /// Device fields show and fill the hardware part of the config; port1Fields and port2Fields
        /// use one layout for the two port blocks.
        /// </summary>
        private readonly FieldSet<CH9121T._DEVICEHW_CONFIG> deviceFields;
        private readonly FieldSet<CH9121T._DEVICEPORT_CONFIG> port1Fields;
        private readonly FieldSet<CH9121T._DEVICEPORT_CONFIG> port2Fields;

        /// <summary>
        /// Groups and fields are laid out first; RefreshSerialPorts and StartUdp run last so the
        /// list boxes and the status label exist before they are filled or written.
        /// </summary>
        public Form1()
        {
            Text = "CH9121T 网络串口模块配置";
            ClientSize = new Size(1000, 700);

            var grpSerial = AddGroup("串口", 10, 10, 320, 300);
            grpSerial.Controls.AddRange(new Control[]
            {
                new Label { Text = "物理串口", Bounds = new Rectangle(10, 20, 145, 18) }, lstSerial,
                new Label { Text = "com0com/虚拟串口", Bounds = new Rectangle(165, 20, 145, 18) }, lstCom0com,
                new Label { Text = "虚拟串口对", Bounds = new Rectangle(10, 155, 300, 18) }, lstPairs,
            });
            AddButton(grpSerial, "刷新串口", 10, 262, 100, (s, e) => RefreshSerialPorts());

            var grpModule = AddGroup("模块", 10, 320, 320, 340);
            lvDevices.Columns.Add("MAC", 110);
            lvDevices.Columns.Add("IP", 85);
            lvDevices.Columns.Add("名称", 65);
            lvDevices.Columns.Add("固件", 35);
            grpModule.Controls.AddRange(new Control[] { lvDevices, new Label { Text = "波特率", Bounds = new Rectangle(10, 290, 50, 18) }, txtBaud });
            // A search packet carries no MAC, since every byte after the command byte is 0, so it
            // needs no selected row; each answer adds or updates one row.
            AddButton(grpModule, "搜索", 10, 248, 70, (s, e) => Send(ch9121.getIns(CH9121T.NET_MODULE_CMD_SEARCH)));
            AddButton(grpModule, "读取配置", 85, 248, 70, (s, e) => SendToSelected(mac => ch9121.getIns(CH9121T.NET_MODULE_CMD_GET, mac)));
            // BuildWriteIns throws unless the selected module's config is the one ch9121 holds;
            // SendToSelected then shows the message and sends nothing.
            AddButton(grpModule, "写入配置", 160, 248, 70, (s, e) => SendToSelected(BuildWriteIns));
            AddButton(grpModule, "复位", 235, 248, 70, (s, e) => SendToSelected(mac => ch9121.getIns(CH9121T.NET_MODULE_CMD_RESET, mac)));
            // For example, 115200 goes out as a length byte of 4 followed by 00 C2 01 00; text
            // such as abc or 5000000000 fails uint.Parse and is reported, not sent.
            AddButton(grpModule, "设置波特率", 160, 285, 100, (s, e) => SendToSelected(mac => ch9121.getSetBaudIns(mac, uint.Parse(txtBaud.Text))));

            deviceFields = new FieldSet<CH9121T._DEVICEHW_CONFIG>(AddGroup("设备配置", 340, 10, 650, 185));
            // StringToByte writes into the existing szModulename array, while the IP setters
            // replace their arrays with IPToByte's result; MaxLength 20 caps what can be typed.
            deviceFields.Text("名称", c => CH9121T.ByteToString(c.szModulename), (c, s) => CH9121T.StringToByte(s, c.szModulename), 20);
            deviceFields.Text("IP", c => CH9121T.ByteToIP(c.bDevIP), (c, s) => c.bDevIP = CH9121T.IPToByte(s));
            deviceFields.Text("子网掩码", c => CH9121T.ByteToIP(c.bDevIPMask), (c, s) => c.bDevIPMask = CH9121T.IPToByte(s));
            deviceFields.Text("网关", c => CH9121T.ByteToIP(c.bDevGWIP), (c, s) => c.bDevGWIP = CH9121T.IPToByte(s));
            // Byte flags are edited as numbers: byte.Parse takes 0 to 255, and anything else
            // becomes an ArgumentException naming the field when Fill runs.
            deviceFields.Text("DHCP", c => c.bDhcpEnable.ToString(), (c, s) => c.bDhcpEnable = byte.Parse(s));
            deviceFields.Text("串口配置使能", c => c.bComcfgEn.ToString(), (c, s) => c.bComcfgEn = byte.Parse(s));
            port1Fields = BuildPortFields(AddGroup("端口1", 340, 200, 320, 455));
            port2Fields = BuildPortFields(AddGroup("端口2", 670, 200, 320, 455));
            Controls.Add(lblStatus);

            RefreshSerialPorts();
            StartUdp();
        }

        /// <summary>在窗口上添加一个分组框</summary>
        private GroupBox AddGroup(string text, int x, int y, int w, int h)
        {
            var g = new GroupBox { Text = text, Bounds = new Rectangle(x, y, w, h) };
            Controls.Add(g);
            return g;
        }

        /// <summary>在分组框里添加一个按钮</summary>
        private static void AddButton(Control parent, string text, int x, int y, int w, EventHandler click)
        {
            var b = new Button { Text = text, Bounds = new Rectangle(x, y, w, 28) };
            b.Click += click;
            parent.Controls.Add(b);
        }

        private void SetStatus(string text) => lblStatus.Text = text;

        // ========== 串口列表 ==========

        /// <summary>重新读取串口，分成物理串口与虚拟串口，并列出 com0com 串口对</summary>
        private void RefreshSerialPorts()
        {
            // Each refresh takes a new snapshot; the pair list is computed from the same snapshot,
            // so all three boxes agree.
            totalSerialPortsInfo = Com0ComHelper.BuildSerialPortsInfo();
            Com0ComHelper.ClassifyPorts(totalSerialPortsInfo, out appcom0comName, out appSerialName);
            Fill(lstSerial, appSerialName);
            Fill(lstCom0com, appcom0comName);
            // Each pair is shown with Port1 on the left, for example COM10 <-> COM11.
            Fill(lstPairs, Com0ComHelper.GetCom0ComPairs(totalSerialPortsInfo).Select(p => p.Port1 + " <-> " + p.Port2));
        }

        private static void Fill(ListBox box, IEnumerable<string> items)
        {
            // Clearing first keeps repeated refreshes from piling up items; ToArray runs the query
            // once before AddRange.
            box.Items.Clear();
            box.Items.AddRange(items.ToArray());
        }

        // ========== UDP 收发 ==========

        /// <summary>绑定本机 60000 端口，命令发往配置中的地址的 50000 端口</summary>
        private void StartUdp()
        {
            // ModuleAddress must be present and hold an IP literal: IPAddress.Parse throws
            // otherwise, and since this runs from the constructor the form is then never created.
            // The endpoint is set before binding, so it exists even if binding fails.
            moduleEndPoint = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["ModuleAddress"]), CH9121T.CH9121_RX_PORT);
            try
            {
                // Binding throws SocketException when the port is already taken; udp then stays
                // null and the window still opens, with only the serial part usable.
                udp = new UdpClient(CH9121T.PC_RX_PORT) { EnableBroadcast = true };
            }
            catch (SocketException ex)
            {
                SetStatus($"无法打开 UDP {CH9121T.PC_RX_PORT} 端口: {ex.Message}");
                return;
            }
            // ReceiveLoop is async void, so this call returns at its first await and the
            // constructor finishes while receiving goes on.
            ReceiveLoop();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closing the client ends a pending ReceiveAsync with an exception; setting udp to
            // null is what tells ReceiveLoop to stop instead of reporting it.
            udp?.Close();
            udp = null;
            base.OnFormClosed(e);
        }

        /// <summary>持续接收模块应答；await 之后回到 UI 线程解析</summary>
        private async void ReceiveLoop()
        {
            while (udp != null)
            {
                UdpReceiveResult r;
                try
                {
                    r = await udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    // Disposal means the form has closed, so the loop ends without a message.
                    return;
                }
                catch (SocketException ex)
                {
                    // A SocketException can also come from the close, and udp is already null
                    // then, so nothing is reported; other socket errors are shown and receiving
                    // goes on.
                    if (udp == null) return;
                    SetStatus("接收失败: " + ex.Message);
                    continue;
                }
                // Every datagram is passed on whole; parseIns decides whether it is a reply at
                // all.
                HandleReply(r.Buffer);
            }
        }

        private void Send(CH9121T._CH9121T_ins ins)
        {
            if (udp == null)
            {
                SetStatus($"UDP {CH9121T.PC_RX_PORT} 端口未打开，无法发送");
                return;
            }
            udp.Send(ins.data, ins.length, moduleEndPoint);
        }

        /// <summary>对列表中选中的模块生成并发送指令；字段有误时只显示错误，不发送</summary>
        private void SendToSelected(Func<byte[], CH9121T._CH9121T_ins> build)
        {
            // Only the first selected row counts; MultiSelect is off, so there is at most one.
            if (lvDevices.SelectedItems.Count == 0)
            {
                SetStatus("请先在模块列表中选择一个模块");
                return;
            }
            CH9121T._CH9121T_ins ins;
            try
            {
                // MACToByte and the build function can both throw: a bad MAC, a config not yet
                // read for this module, a field that will not parse, or baud text out of range.
                // These three exception types are shown and nothing is sent; any other exception
                // leaves the click handler.
                ins = build(CH9121T.MACToByte(lvDevices.SelectedItems[0].Name));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                SetStatus("未发送: " + ex.Message);
                return;
            }
            Send(ins);
        }

        /// <summary>按应答码更新界面</summary>
        private void HandleReply(byte[] data)
        {
            try
            {
                // parseIns gives 0 for a wrong head, an unknown code or a packet too short to hold
                // a code; no case matches 0, and the same is true of any code not listed, so such
                // datagrams change nothing on screen.
                switch (ch9121.parseIns(data, data.Length))
                {
                    case CH9121T.NET_MODULE_ACK_SEARCH:
                        ShowSearchResult();
                        break;
                    // Read and write acks both carry a config body, so both refresh the fields
                    // from it.
                    case CH9121T.NET_MODULE_ACK_GET:
                        ShowReadConfig();
                        SetStatus("读取配置成功");
                        break;
                    case CH9121T.NET_MODULE_ACK_SET:
                        ShowReadConfig();
                        SetStatus("写入配置成功");
                        break;
                    case CH9121T.NET_MODULE_ACK_RESET:
                        SetStatus("复位成功");
                        break;
                    case CH9121T.NET_MODULE_ACK_SET_BAUD:
                        SetStatus("设置波特率成功");
                        break;
                    case CH9121T.NET_MODULE_NAK_SEARCH:
                        SetStatus("搜索失败");
                        break;
                    case CH9121T.NET_MODULE_NAK_SET:
                        SetStatus("写入配置失败");
                        break;
                    case CH9121T.NET_MODULE_NAK_GET:
                        SetStatus("读取配置失败");
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                // parseIns throws ArgumentException for a known reply shorter than its body, such
                // as a 233-byte read ack; the message is shown and the loop keeps receiving.
                SetStatus("应答解析错误: " + ex.Message);
            }
        }

        // ========== 模块配置 ==========

        /// <summary>搜索应答：按 MAC 添加或更新一行</summary>
        private void ShowSearchResult()
        {
            // Reads the result that parseIns has just stored for this reply.
            var c = ch9121.CH9121T_NetSearchConfig;
            var mac = CH9121T.ByteToMAC(c.bDevMAC);
            // ListView's string indexer returns null when no row has that Name, so a new row is
            // added; a module found again keeps its row and gets fresh IP, name and firmware.
            var row = lvDevices.Items[mac] ?? lvDevices.Items.Add(new ListViewItem(new[] { mac, "", "", "" }) { Name = mac });
            row.SubItems[1].Text = CH9121T.ByteToIP(c.bDevIP);
            row.SubItems[2].Text = CH9121T.ByteToString(c.szModulename);
            row.SubItems[3].Text = c.bFirmwareVer.ToString();
            SetStatus($"搜索到模块 {mac}");
        }

        /// <summary>读取/写入应答：字段显示返回的配置</summary>
        private void ShowReadConfig()
        {
            // Port 1 fields take the first port block of the reply and port 2 fields the second.
            deviceFields.Show.ForEach(f => f(ch9121.CH9121T_NetReadConfig));
            port1Fields.Show.ForEach(f => f(ch9121.CH9121T_Port_1_ReadConfig));
            port2Fields.Show.ForEach(f => f(ch9121.CH9121T_Port_2_ReadConfig));
        }

        /// <summary>
        /// 以该模块最近一次读取的配置为底（类型、版本、MAC、预留字节原样写回），用字段填写后生成写入指令
        /// </summary>
        private CH9121T._CH9121T_ins BuildWriteIns(byte[] mac)
        {
            // This is whatever config ch9121 last stored; if it belongs to another module, the MAC
            // check throws and SendToSelected shows the message instead of sending.
            var last = ch9121.CH9121T_NetDeviceConfig;
            if (!last.HWCfg.bDevMAC.SequenceEqual(mac))
                throw new ArgumentException("请先读取该模块的配置");
            var buf = new byte[CH9121T.MODULE_CFG_LEN_NEW];
            // Round-tripping through a MODULE_CFG_LEN_NEW buffer gives cfg every byte of the
            // stored config, so bytes that no field edits go back as they were read.
            last.ToBytes(buf, 0);
            var cfg = CH9121T._NET_DEVICE_CONFIG.FromBytes(buf, 0);
            // Fill actions run device, then port 1, then port 2, each in row order; the first bad
            // field throws an ArgumentException naming it, and the write-config properties below
            // are then left unchanged.
            deviceFields.Fill.ForEach(f => f(cfg.HWCfg));
            port1Fields.Fill.ForEach(f => f(cfg.PortCfg[0]));
            port2Fields.Fill.ForEach(f => f(cfg.PortCfg[1]));
            ch9121.CH9121T_NetWriteConfig = cfg.HWCfg;
            ch9121.CH9121T_Port_1_WriteConfig = cfg.PortCfg[0];
            ch9121.CH9121T_Port_2_WriteConfig = cfg.PortCfg[1];
            // The write test shows this packet holding a length of 204 at byte 29 and the config
            // from byte 30 on.
            return ch9121.getSetIns(mac, null, cfg);
        }

        /// <summary>构建一个端口的配置字段（端口1、端口2共用）</summary>
        private static FieldSet<CH9121T._DEVICEPORT_CONFIG> BuildPortFields(GroupBox box)
        {
            var p = new FieldSet<CH9121T._DEVICEPORT_CONFIG>(box);
            p.Text("使能", c => c.bPortEn.ToString(), (c, s) => c.bPortEn = byte.Parse(s));
            p.Choice("模式", new[] { "TCP Server", "TCP Client", "UDP Server", "UDP Client" },
                new[] { CH9121T.NET_MODULE_TYPE_TCP_S, CH9121T.NET_MODULE_TYPE_TCP_C, CH9121T.NET_MODULE_TYPE_UDP_S, CH9121T.NET_MODULE_TYPE_UDP_C },
                c => c.bNetMode, (c, v) => c.bNetMode = v);
            p.Text("随机本地端口", c => c.bRandSportFlag.ToString(), (c, s) => c.bRandSportFlag = byte.Parse(s));
            // Ports use ushort.Parse, so 0 to 65535: 70000 throws OverflowException, and Fill
            // turns it into an error that starts with the field label.
            p.Text("本地端口", c => c.wNetPort.ToString(), (c, s) => c.wNetPort = ushort.Parse(s));
            p.Text("目的IP", c => CH9121T.ByteToIP(c.bDesIP), (c, s) => c.bDesIP = CH9121T.IPToByte(s));
            p.Text("目的端口", c => c.wDesPort.ToString(), (c, s) => c.wDesPort = ushort.Parse(s));
            p.Text("波特率", c => c.dBaudRate.ToString(), (c, s) => c.dBaudRate = uint.Parse(s));
            p.Text("数据位", c => c.bDataSize.ToString(), (c, s) => c.bDataSize = byte.Parse(s));
            // Stop bits are shown as 1 or 2 but stored as 0 or 1.
            p.Choice("停止位", new[] { "1", "2" }, new byte[] { 0, 1 }, c => c.bStopBits, (c, v) => c.bStopBits = v);
            p.Choice("校验位", new[] { "None", "Odd", "Even", "Mark", "Space" },
                new[] { CH9121T.NET_MODULE_VERIFY_NULL, CH9121T.NET_MODULE_VERIFY_ODD, CH9121T.NET_MODULE_VERIFY_EVEN, CH9121T.NET_MODULE_VERIFY_MARK, CH9121T.NET_MODULE_VERIFY_SPACE },
                c => c.bParity, (c, v) => c.bParity = v);
            p.Text("接收包长", c => c.dRxPktlength.ToString(), (c, s) => c.dRxPktlength = uint.Parse(s));
            p.Text("接收包超时", c => c.dRxPktTimeout.ToString(), (c, s) => c.dRxPktTimeout = uint.Parse(s));
            p.Text("PHY变化处理", c => c.bPHYChangeHandle.ToString(), (c, s) => c.bPHYChangeHandle = byte.Parse(s));
            p.Text("复位控制", c => c.bResetCtrl.ToString(), (c, s) => c.bResetCtrl = byte.Parse(s));
            p.Text("域名标志", c => c.bDNSFlag.ToString(), (c, s) => c.bDNSFlag = byte.Parse(s));
            // The domain name box allows 19 characters, one fewer than the module name.
            p.Text("目的域名", c => CH9121T.ByteToString(c.szDomainname), (c, s) => CH9121T.StringToByte(s, c.szDomainname), 19);
            return p;
        }

        /// <summary>
        /// 一组配置字段：Show 把配置显示到控件，Fill 把控件内容填回配置（格式错误时抛出带字段名的异常）
        /// </summary>
        private class FieldSet<T>
        {
            /// <summary>
            /// One Show and one Fill action is added per field, in row order, so the two lists stay
            /// in step.
            /// </summary>
            public readonly List<Action<T>> Show = new List<Action<T>>();
            public readonly List<Action<T>> Fill = new List<Action<T>>();
            private readonly Control parent;
            /// <summary>
            /// Top of the next row. Rows are 26 apart starting at 20, so the 16 port rows end at
            /// 410 + 24 = 434 inside a 455-high group, and the 6 device rows end at 150 + 24 = 174
            /// inside 185.
            /// </summary>
            private int y = 20;

            public FieldSet(Control parent)
            {
                this.parent = parent;
            }

            private void AddRow(string label, Control box)
            {
                // The label sits 3 lower so that it lines up with the 24-high box.
                parent.Controls.Add(new Label { Text = label, Bounds = new Rectangle(10, y + 3, 95, 18) });
                box.Bounds = new Rectangle(110, y, 200, 24);
                parent.Controls.Add(box);
                y += 26;
            }

            /// <summary>文本框字段；无命名取值的字节按数字编辑</summary>
            public void Text(string label, Func<T, string> get, Action<T, string> set, int maxLength = 32767)
            {
                // 32767 is also TextBox's own default MaxLength, so a field without a limit
                // behaves like a plain TextBox.
                var box = new TextBox { MaxLength = maxLength };
                AddRow(label, box);
                Show.Add(c => box.Text = get(c));
                Fill.Add(c =>
                {
                    try
                    {
                        set(c, box.Text);
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
                    {
                        // The new exception keeps only the label and the message, with no inner
                        // exception; SendToSelected shows it after its own not-sent prefix.
                        throw new ArgumentException($"{label}: {ex.Message}");
                    }
                });
            }

            /// <summary>下拉框字段：显示名与取值一一对应；未知取值不选中，写入时保持原值</summary>
            public void Choice(string label, string[] names, byte[] values, Func<T, byte> get, Action<T, byte> set)
            {
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                box.Items.AddRange(names);
                AddRow(label, box);
                // Array.IndexOf gives -1 for a value not in values, and SelectedIndex -1 clears
                // the selection, which is what makes Fill skip this field.
                Show.Add(c => box.SelectedIndex = Array.IndexOf(values, get(c)));
                Fill.Add(c =>
                {
                    // With no selection the config keeps its value, which in BuildWriteIns is the
                    // value last read.
                    if (box.SelectedIndex >= 0) set(c, values[box.SelectedIndex]);
                });
            }
        }
    }
}
