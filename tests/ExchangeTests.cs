using elveTix;
using Xunit;

namespace WebX.Tests
{
    /// <summary>The requests that the web side leaves in data_exchange for the running program.</summary>
    public class ExchangeTests : Processes
    {
        // silentDevice: a device that does not answer, on the same bus and read first, so that reads take
        // most of the bus thread's time.
        void StartDevice(bool silentDevice = false)
        {
            int port = FreePort();
            ClearDatabase();
            Sql("INSERT INTO device (device_id, interface_type, ip, port, address) VALUES ('tcp', 1, '127.0.0.1', @p0, 1)", port);
            if (silentDevice)
            {
                Sql("INSERT INTO device (device_id, interface_type, ip, port, address) VALUES ('off', 1, '127.0.0.1', @p0, 9)", port);
                AddVariable("unanswered", "off", VarType_en.USHORT, "40001");
            }
            AddVariable("level", "tcp", VarType_en.USHORT, "40001", ", frequency", 300);
            AddVariable("switch", "tcp", VarType_en.BIT, "00001", ", frequency", 300);
            Slave("tcp", port.ToString(), "{'1': {'co': [0], 'hr': [5, 6]}}");
            StartWebX(NewFolder());
            Assert.True(WaitFor(() => "0".Equals(Sql("SELECT value FROM mem_bit WHERE variable_id='switch'")?.ToString()), 30));
            Assert.Equal("5", Sql("SELECT value FROM mem_ushort WHERE variable_id='level'").ToString());
        }

        [Fact]
        public void WriteRequestWritesRegisterAndCoilToTheDevice()
        {
            // a request that comes while the bus thread reads: the reads must not overwrite the value to write
            StartDevice(silentDevice: true);
            System.Threading.Thread.Sleep(1000);
            Sql("INSERT INTO data_exchange (id, device_id, var_id, var_type, reg_addr, value) VALUES (2, 'tcp', 'level', 3, '40001', '1234')");
            Assert.True(WaitFor(() => "1234".Equals(Sql("SELECT value FROM mem_ushort WHERE variable_id='level'").ToString()), 20));
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM data_exchange").ToString());

            Sql("INSERT INTO data_exchange (id, device_id, var_id, var_type, reg_addr, value) VALUES (2, 'tcp', 'switch', 0, '00001', '1')");
            Assert.True(WaitFor(() => "1".Equals(Sql("SELECT value FROM mem_bit WHERE variable_id='switch'").ToString()), 20));
        }

        [Fact]
        public void ReloadRequestReadsTheSettingsAgain()
        {
            StartDevice();
            AddVariable("second", "tcp", VarType_en.USHORT, "40002");
            Sql("INSERT INTO data_exchange (id) VALUES (1)");
            Assert.True(WaitFor(() => "6".Equals(Sql("SELECT value FROM mem_ushort WHERE variable_id='second'")?.ToString()), 45));
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM data_exchange").ToString());
        }
    }
}
