/*
 * Checks the zero-terminated text fields that TCPHelper writes into and reads from a byte packet,
 * where a shared position counter moves through the packet. It also checks the area and priority
 * lookups of the Alarmus client thread, which read the INI file that Host.WriteIni writes.
 */
using nsASASServer;
using Xunit;

namespace ASASServer.Tests
{
    public class TCPHelperTests
    {
        [Fact]
        public void FieldsAreWrittenAndReadBack()
        {
            byte[] bPacket = new byte[100];
            int iLength = 0;
            TCPHelper.Int32toStringPacket(ref bPacket, ref iLength, -12);
            TCPHelper.UInt32toStringPacket(ref bPacket, ref iLength, 4000000000);
            TCPHelper.StringtoStringPacket(ref bPacket, ref iLength, "Tag ÅÄÖ");
            TCPHelper.StringtoStringPacket(ref bPacket, ref iLength, null);
            // The fields take 4 bytes ("-12" plus its zero), then 11, then 8 and then 1. Each of
            // the seven characters of "Tag ÅÄÖ" takes one byte, and null writes only the
            // terminating zero, so 4+11+8+1 = 24.
            Assert.Equal(24, iLength);

            int iPosition = 0, iValue;
            uint uiValue;
            string sText;
            // Each read starts at iPosition, returns true for a parsed field and leaves iPosition
            // just past that field's zero, so the reads must follow the order of the writes.
            Assert.True(TCPHelper.PacketStringToInt32(ref bPacket, ref iPosition, iLength, out iValue));
            Assert.Equal(-12, iValue);
            Assert.True(TCPHelper.PacketStringToUInt32(ref bPacket, ref iPosition, iLength, out uiValue));
            Assert.Equal(4000000000, uiValue);
            Assert.True(TCPHelper.PacketStringToString(ref bPacket, ref iPosition, iLength, out sText));
            Assert.Equal("Tag ÅÄÖ", sText);
            // The null field is never read, so the position stops after the third terminator, at
            // 4+11+8 = 23.
            Assert.Equal(23, iPosition);
        }

        [Fact]
        public void EmptyNullAndUnendedFields()
        {
            // Nine bytes: an empty field, then "NULL" with its zero, then "abc" with no zero after
            // it.
            byte[] bPacket = System.Text.Encoding.ASCII.GetBytes("\0NULL\0abc");
            int iPosition = 0, iValue;
            string sText;

            // An empty field gives the default and steps over its zero
            Assert.False(TCPHelper.PacketStringToInt32(ref bPacket, ref iPosition, bPacket.Length, out iValue, 7));
            Assert.Equal(7, iValue);
            Assert.Equal(1, iPosition);

            // "null" in any case reads as ""
            Assert.True(TCPHelper.PacketStringToString(ref bPacket, ref iPosition, bPacket.Length, out sText, "x"));
            Assert.Equal("", sText);

            // A field with no zero gives the default and uses up the packet
            Assert.False(TCPHelper.PacketStringToString(ref bPacket, ref iPosition, bPacket.Length, out sText, "def"));
            Assert.Equal("def", sText);
            Assert.Equal(bPacket.Length, iPosition);
        }
    }

    public class TranslateTests
    {
        [Fact]
        public void AreaIsTheFirstKeyThatPrefixesTheTag()
        {
            Host.WriteIni("");
            // The thread is built with a null argument, and only its translation methods are used.
            var thread = new nsASASServer_Alarmus.TcpSocketClientThread(null);

            Assert.Equal("Pump station", thread.TranslateArea("pump12"));
            Assert.Equal("Valves", thread.TranslateArea("VALVE3"));
            // FAN1 matches no tag prefix, so it gets its value from the "*=Other" line.
            Assert.Equal("Other", thread.TranslateArea("FAN1"));

            // With the "*=Other" line removed from the file, FAN1 has no match. The same thread
            // object must see the edited file and return an empty string.
            System.IO.File.WriteAllText(Host.sIniFile, System.IO.File.ReadAllText(Host.sIniFile).Replace("*=Other", ""));
            Assert.Equal("", thread.TranslateArea("FAN1"));
        }

        [Fact]
        public void PriorityIsMappedByCategory()
        {
            Host.WriteIni("");
            var thread = new nsASASServer_Alarmus.TcpSocketClientThread(null);

            // Categories 5 and 6 are mapped in the INI that WriteIni("") writes. Category 7, a
            // negative value and a missing value all give -1.
            Assert.Equal(2, thread.TranslatePriority(5));
            Assert.Equal(6, thread.TranslatePriority(6));
            Assert.Equal(-1, thread.TranslatePriority(7));
            Assert.Equal(-1, thread.TranslatePriority(-4));
            Assert.Equal(-1, thread.TranslatePriority(null));
        }
    }
}
