/*
 * Checks how Com0ComHelper splits SerialPortInfo entries into virtual and physical port names and
 * how GetCom0ComPairs pairs the virtual ones. It uses entries shaped like full WMI rows as well as
 * entries that each carry a single marker field.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Xunit;

namespace ralviVan.Tests
{
    public class Com0ComHelperTests
    {
        /// <summary>
        /// The caption goes into both Name and Caption and the port name into DeviceID, so a marker
        /// in the caption is seen in either field.
        /// </summary>
        private static Form1.SerialPortInfo Port(string portName, string caption = "", string description = "", string pnp = "", string manufacturer = "") =>
            new Form1.SerialPortInfo { PortName = portName, DeviceID = portName, Name = caption, Caption = caption, Description = description, PnpDeviceID = pnp, Manufacturer = manufacturer };

        // ========== 串口列表：分类与配对 ==========

        [Fact]
        public void ClassifiesAndPairsPortsAsWmiReportsThem()
        {
            var ports = new List<Form1.SerialPortInfo>
            {
                Port("COM1", "通信端口 (COM1)", "通信端口", @"ACPI\PNP0501\1", "(标准端口类型)"),
                Port("COM10", "com0com - serial port emulator CNCA0 (COM10)", "com0com - serial port emulator", @"COM0COM\PORT\CNCA0", "Vyacheslav Frolov"),
                Port("COM3", "USB-SERIAL CH340 (COM3)", "USB-SERIAL CH340", @"USB\VID_1A86&PID_7523\5&2E8A1C2&0&2", "wch.cn"),
                Port("COM11", "com0com - serial port emulator CNCB0 (COM11)", "com0com - serial port emulator", @"COM0COM\PORT\CNCB0", "Vyacheslav Frolov"),
                Port("", "Virtual Serial Port", "Virtual Serial Port"),
            };

            // The entry with no port name appears in neither result even though its text looks
            // virtual, and both ports with ordinary driver text stay physical.
            Com0ComHelper.ClassifyPorts(ports, out var com0com, out var serial);
            var pairs = Com0ComHelper.GetCom0ComPairs(ports);

            Assert.Equal(new[] { "COM10", "COM11" }, com0com);
            Assert.Equal(new[] { "COM1", "COM3" }, serial);
            var pair = Assert.Single(pairs);
            // CNCA0 and CNCB0 make the only pair, with the A side as Port1.
            Assert.Equal(("COM10", "COM11"), (pair.Port1, pair.Port2));
        }

        [Fact]
        public void WithoutWmiEveryPortNameIsListedAsPhysical()
        {
            // Uses the real system: every name from SerialPort.GetPortNames must come back in the
            // same order with none counted as virtual, so the test holds only where no port
            // reports a virtual marker.
            var ports = Com0ComHelper.BuildSerialPortsInfo();
            Com0ComHelper.ClassifyPorts(ports, out var com0com, out var serial);

            Assert.Equal(SerialPort.GetPortNames(), ports.Select(p => p.PortName));
            Assert.Empty(com0com);
            Assert.Equal(SerialPort.GetPortNames(), serial);
        }

        // ========== 规则 ==========

        [Fact]
        public void MarkersCountInAnyFieldAndTheTwoMethodsDifferWhereMeant()
        {
            var ports = new List<Form1.SerialPortInfo>
            {
                Port("COM5", pnp: @"ROOT\PORTS\0000", manufacturer: "HHD Software"),
                Port("COM6", description: "Virtual COM Port", pnp: @"ROOT\VCP\0001"),
                Port("COM7", caption: "vSerial port", pnp: @"ROOT\VSP\0000"),
                Port("COM8", description: "Prolific USB-to-Serial Comm Port"),
            };

            // COM5 counts as virtual through its Manufacturer alone and COM6 through Virtual in
            // its description; vSerial in COM7's caption is not enough for ClassifyPorts.
            Com0ComHelper.ClassifyPorts(ports, out var com0com, out var serial);

            Assert.Equal(new[] { "COM5", "COM6" }, com0com);
            Assert.Equal(new[] { "COM7", "COM8" }, serial);
            // GetCom0ComPairs 不看 Manufacturer，但认 "vserial"：COM6 与 COM7 同在 PNP 路径 "root" 组
            var pair = Assert.Single(Com0ComHelper.GetCom0ComPairs(ports));
            Assert.Equal(("COM6", "COM7"), (pair.Port1, pair.Port2));
        }

        [Fact]
        public void PairsGroupByIndexThenByPnpPathAndLeaveAnOddPortOut()
        {
            var ports = new List<Form1.SerialPortInfo>
            {
                Port("COM20", "CNCA0", pnp: @"COM0COM\PORT\CNCA0"),
                Port("COM22", "CNCA1", pnp: @"COM0COM\PORT\CNCA1"),
                Port("COM21", "CNCB0", pnp: @"COM0COM\PORT\CNCB0"),
                Port("COM23", "CNCB1", pnp: @"COM0COM\PORT\CNCB1"),
                Port("COM30", "Virtual Port", pnp: @"ROOT\PORTS\0000"),
                Port("COM31", "Virtual Port", pnp: @"ROOT\PORTS\0001"),
                Port("COM32", "Virtual Port", pnp: @"ROOT\PORTS\0002"),
                Port("COM33", "Virtual Port", pnp: "NOPATH"),
            };

            // CNCA and CNCB entries pair by their shared index; the remaining virtual ports pair
            // in order within a PNP path group, so COM32 is left over, and COM33, whose PNP text
            // has no path separator, is paired with nothing.
            var pairs = Com0ComHelper.GetCom0ComPairs(ports).Select(p => (p.Port1, p.Port2));

            Assert.Equal(new[] { ("COM20", "COM21"), ("COM22", "COM23"), ("COM30", "COM31") }, pairs);
        }
    }
}
