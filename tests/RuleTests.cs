/*
 * Calls the window's Modbus_ helpers directly: filling registers from a text value and decoding
 * them back, scaling by a factor, mapping a register address to function codes and an offset, and
 * deciding alarms from limits, dead band and IO alarm type. Rows of InlineData or direct asserts
 * drive each case, with no database or device.
 */
using System.Runtime.Serialization;
using elveTix;
using Xunit;

namespace WebX.Tests
{
    /// <summary>The decoding, encoding, alarm and address rules that collection and writes rest on.</summary>
    public class RuleTests
    {
        // The rules use no state of the window: no window or data thread is made.
        readonly elveTix.WebX rules = (elveTix.WebX)FormatterServices.GetUninitializedObject(typeof(elveTix.WebX));

        [Theory]
        [InlineData(VarType_en.BIT, "1", 1)]
        [InlineData(VarType_en.BYTE, "200", 1)]
        [InlineData(VarType_en.SHORT, "-1234", 1)]
        [InlineData(VarType_en.USHORT, "65000", 1)]
        [InlineData(VarType_en.LONG, "-70000", 2)]
        [InlineData(VarType_en.FLOAT, "-3.25", 2)]
        [InlineData(VarType_en.STRING, "device-7", 4)]
        public void FilledValueReadsBack(VarType_en type, string value, int registers)
        {
            // 64 registers is more than any row needs; FillValue returns how many it used: 1 for
            // the 16-bit and smaller types, 2 for LONG and FLOAT, and 4 for the eight characters
            // of "device-7", two to a register.
            ushort[] buf = new ushort[64];
            Assert.Equal(registers, rules.Modbus_FillValue(type, value, ref buf));
            // Factor 1 and start index 0 read back exactly the registers just filled.
            Assert.Equal(value, rules.Modbus_GetValue(buf, type, 1, 0));
        }

        [Fact]
        public void FactorScalesAndBadValueFillsNothing()
        {
            // 250 × 0.1 gives 25, written without decimals.
            Assert.Equal("25", rules.Modbus_GetValue(new ushort[] { 250 }, VarType_en.SHORT, 0.1f, 0));
            ushort[] buf = new ushort[64];
            // A value that does not parse fills no register and returns 0.
            Assert.Equal(0, rules.Modbus_FillValue(VarType_en.SHORT, "abc", ref buf));
        }

        [Theory]
        [InlineData("40125", 3, 16, 124)]
        [InlineData("30010", 4, 255, 9)]
        [InlineData("10003", 2, 255, 2)]
        [InlineData("00001", 1, 15, 0)]
        public void AddressGivesFunctionCodesAndOffset(string regAddr, byte read, byte write, ushort offset)
        {
            // The address is parsed as hexadecimal, so "40125" becomes 0x40125, one decimal digit
            // per nibble. By the rows, the leading digit picks the table: 4 reads with 3 and
            // writes with 16, 3 reads with 4, 1 reads with 2, and 0 reads with 1 and writes with
            // 15, with 255 as the write code of the two read-only tables; the offset is the last
            // four digits minus one, 0125 giving 124.
            int addr = System.Convert.ToInt32(regAddr, 16);
            Assert.Equal(read, rules.Modbus_GetFuncCode(addr, true));
            Assert.Equal(write, rules.Modbus_GetFuncCode(addr, false));
            Assert.Equal(offset, rules.Modbus_GetAddrOffset(addr));
        }

        static VarInfo Limits(VarType_en type, byte hiEn, string hi, byte loEn, string lo, string dead = "0", IOAlarmType_en io = IOAlarmType_en.Disable)
        {
            return new VarInfo { varType = type, hiAlarmEn = hiEn, hiAlarmValue = hi, loAlarmEn = loEn, loAlarmValue = lo, alarmDeadValue = dead, ioAlarmType = io };
        }

        [Fact]
        public void AlarmsFollowLimitsDeadBandAndIoType()
        {
            // nothing enabled
            Assert.False(rules.Modbus_CalcAlarm(Limits(VarType_en.SHORT, 0, "0", 0, "0"), "32000"));
            // hi and lo limits with a dead band of 2
            var limits = Limits(VarType_en.SHORT, 1, "100", 1, "10", "2");
            // Dead band 2 moves the high trigger past 102: 102 gives no alarm, 103 does; on the
            // low side 8 gives none and 7 does.
            Assert.False(rules.Modbus_CalcAlarm(limits, "102"));
            Assert.True(rules.Modbus_CalcAlarm(limits, "103"));
            Assert.False(rules.Modbus_CalcAlarm(limits, "8"));
            Assert.True(rules.Modbus_CalcAlarm(limits, "7"));
            // For FLOAT, 1.5 + 0.25 = 1.75, below 1.8, so it alarms.
            Assert.True(rules.Modbus_CalcAlarm(Limits(VarType_en.FLOAT, 1, "1.5", 0, "0", "0.25"), "1.8"));
            Assert.True(rules.Modbus_CalcAlarm(Limits(VarType_en.USHORT, 0, "0", 1, "500", "0"), "499"));
            // A value equal to the high limit, with no dead band, does not alarm.
            Assert.False(rules.Modbus_CalcAlarm(Limits(VarType_en.LONG, 1, "70000", 0, "0", "0"), "70000"));
            // A LONG below its low limit alarms, here with a value outside the 16-bit range.
            Assert.True(rules.Modbus_CalcAlarm(Limits(VarType_en.LONG, 0, "0", 1, "-10", "0"), "-70000"));
            // IO alarm on close (0) or on open (1)
            var close = Limits(VarType_en.BIT, 0, "0", 0, "0", io: IOAlarmType_en.CloseAlarm);
            Assert.True(rules.Modbus_CalcAlarm(close, "0"));
            Assert.False(rules.Modbus_CalcAlarm(close, "1"));
            var open = Limits(VarType_en.BIT, 0, "0", 0, "0", io: IOAlarmType_en.OpenAlarm);
            Assert.True(rules.Modbus_CalcAlarm(open, "1"));
            Assert.False(rules.Modbus_CalcAlarm(open, "0"));
        }
    }
}
