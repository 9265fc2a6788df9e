using System.IO;
using elveTix;
using Xunit;

namespace WebX.Tests
{
    public class CollectTests : Processes
    {
        [Fact]
        public void TcpDeviceValuesAreDecodedAndStoredWithAlarmAndTime()
        {
            int port = FreePort();
            ClearDatabase();
            // The one parameter @p0 carries the free port; address 7 must match the '7' key of the
            // slave's values below.
            Sql("INSERT INTO device (device_id, interface_type, ip, port, address) VALUES ('tcp', 1, '127.0.0.1', @p0, 7)", port);
            // "00002" is coil offset 1, so the switch reads the second coil, 1.
            AddVariable("switch", "tcp", VarType_en.BIT, "00002");
            AddVariable("temperature", "tcp", VarType_en.SHORT, "40001", ", factor, hi_alarm_en, hi_alarm_val", 0.1, 1, "20");
            // The counter spans offsets 1 and 2, which hold 1 and 4464; the expected 70000 equals
            // 1 × 65536 + 4464, so the first register is the high word. 70000 stays under the
            // 100000 limit, hence is_alarm 0 below.
            AddVariable("counter", "tcp", VarType_en.LONG, "40002", ", hi_alarm_en, hi_alarm_val", 1, "100000");
            AddVariable("pressure", "tcp", VarType_en.FLOAT, "40004");
            AddVariable("name", "tcp", VarType_en.STRING, "40006");
            // 12.5f and "hello" as Modbus_FillValue lays them into registers
            var device = Slave("tcp", port.ToString(), "{'7': {'co': [0, 1], 'hr': [250, 1, 4464, 0, 18497, 26725, 27756, 28416]}}");
            StartWebX(NewFolder());

            // Only the string row is waited for; the checks below expect the other rows to be
            // stored by then.
            Assert.True(WaitFor(() => Sql("SELECT COUNT(*) FROM mem_string").ToString() == "1", 30));
            Assert.Equal("1", Sql("SELECT value FROM mem_bit WHERE variable_id='switch'").ToString());
            // 250 × factor 0.1 gives 25, above the enabled high limit of 20, so the next line
            // expects an alarm.
            Assert.Equal("25", Sql("SELECT value FROM mem_short WHERE variable_id='temperature'").ToString());
            Assert.Equal("1", Sql("SELECT is_alarm FROM mem_short WHERE variable_id='temperature'").ToString());
            Assert.Equal("70000", Sql("SELECT value FROM mem_long WHERE variable_id='counter'").ToString());
            Assert.Equal("0", Sql("SELECT is_alarm FROM mem_long WHERE variable_id='counter'").ToString());
            Assert.Equal("12.5", Sql("SELECT value FROM mem_float WHERE variable_id='pressure'").ToString());
            Assert.Equal("hello", Sql("SELECT value FROM mem_string WHERE variable_id='name'"));
            Assert.NotEqual("0", Sql("SELECT MIN(time) FROM (SELECT time FROM mem_bit UNION ALL SELECT time FROM mem_string) t").ToString());

            // the device drops the connection and comes back: the bus connects again (within a minute)
            device.Kill();
            device.WaitForExit();
            Slave("tcp", port.ToString(), "{'7': {'hr': [260]}}");
            // The restarted slave holds one holding register, 260, which gives 26 after the
            // factor; seeing 26 instead of the old 25 proves a fresh read from the new slave.
            Assert.True(WaitFor(() => Sql("SELECT value FROM mem_short WHERE variable_id='temperature'").ToString() == "26", 90));
        }

        [Fact]
        public void RtuDevicesOnOneSerialPortAreReadByTheirAddresses()
        {
            string dir = NewFolder(), slavePty = Path.Combine(dir, "ttySlave"), webxPty = Path.Combine(dir, "ttyWebX");
            ClearDatabase();
            // Both devices name the same pty through @p0, so the program must tell their replies
            // apart by slave address.
            Sql("INSERT INTO device (device_id, interface_type, com_name, address) VALUES ('rtu1', 0, @p0, 1), ('rtu2', 0, @p0, 2)", webxPty);
            AddVariable("level1", "rtu1", VarType_en.USHORT, "40001");
            // "30002" is input register offset 1, so the value comes from the second 'ir' entry of
            // address 2, which is 22.
            AddVariable("level2", "rtu2", VarType_en.USHORT, "30002");
            Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", slavePty, webxPty));
            // The slave and the program open the links only once socat has created both.
            Assert.True(WaitFor(() => File.Exists(slavePty) && File.Exists(webxPty), 10));
            Slave("rtu", slavePty, "{'1': {'hr': [11]}, '2': {'ir': [0, 22]}}");
            StartWebX(dir);

            Assert.True(WaitFor(() => Sql("SELECT COUNT(*) FROM mem_ushort").ToString() == "2", 30));
            Assert.Equal("11", Sql("SELECT value FROM mem_ushort WHERE variable_id='level1'").ToString());
            Assert.Equal("22", Sql("SELECT value FROM mem_ushort WHERE variable_id='level2'").ToString());
        }
    }
}
