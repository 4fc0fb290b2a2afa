using CentralControl.App_Code;
using CentralControl.BaseData;
using Xunit;

namespace CentralControl.Tests
{
    /// <summary>
    /// PlcHelper through the Snap7 stand-in and the PLC stand-in, on data block 1, which no
    /// station uses.
    /// </summary>
    [Collection("line")]
    public class PlcHelperTests
    {
        private static PlcSetting Point(string address, PlcTypeEum type, int length)
        {
            return new PlcSetting { PlcNo = address, PlcAddress = address, PlcDataType = (int)type, PlcValueLength = length };
        }

        /// <summary>
        /// Fails the test at once if the connection is refused, so no assert runs on an unconnected
        /// helper.
        /// </summary>
        private static PlcHelper Connected()
        {
            PlcHelper plc = new PlcHelper();
            Assert.True(plc.Connection("127.0.0.1"));
            return plc;
        }

        [Fact]
        public void ReadsWordsBytesAndBits()
        {
            PlcHelper plc = Connected();
            Line.SetWord(1, 10, 513);
            Line.SetText(1, 20, "\u000b\u0009AB1234567X9Z");
            Line.SetWord(1, 200, 0x0500);

            Assert.Equal(513, plc.Read(Point("DB1.DBW10", PlcTypeEum.DBW, 2)));
            // Thirteen bytes from offset 20 come back as 11 characters: the two leading bytes are
            // left out of the text, so the final Z is cut off.
            Assert.Equal("AB1234567X9", plc.Read(Point("DB1.DBB20", PlcTypeEum.DBB, 13)));
            Assert.Equal("AB1234567X9Z", ((string)plc.Read(Point("DB1.DBB20", PlcTypeEum.DBB, 40))).TrimEnd('\0'));
            // The bit asserts expect byte 200 to hold 0x05, with bits 0 and 2 set and bit 1 clear.
            Assert.Equal("1", plc.Read(Point("DB1.DBX200.0", PlcTypeEum.DBX, 1)));
            Assert.Equal("0", plc.Read(Point("DB1.DBX200.1", PlcTypeEum.DBX, 1)));
            Assert.Equal("1", plc.Read(Point("DB1.DBX200.2", PlcTypeEum.DBX, 1)));
        }

        [Fact]
        public void WritesAWord()
        {
            PlcHelper plc = Connected();
            Assert.True(plc.Write(Point("DB1.DBW40", PlcTypeEum.DBW, 2), 2009));
            Assert.Equal(2009, Line.Word(1, 40));
            // 70000 does not fit in a 16-bit word, and Write is expected to answer false.
            Assert.False(plc.Write(Point("DB1.DBW40", PlcTypeEum.DBW, 2), 70000));
        }

        [Fact]
        public void ReadFailsWhenThePlcIsGone()
        {
            PlcHelper plc = Connected();
            PlcSetting point = Point("DB1.DBW50", PlcTypeEum.DBW, 2);
            Line.PlcGone(() =>
            {
                Assert.Null(plc.Read(point));
                Assert.False(plc.Connection("127.0.0.1"));
            });
            Assert.True(plc.Connection("127.0.0.1"));
            Assert.Equal(0, plc.Read(point));
        }
    }
}
