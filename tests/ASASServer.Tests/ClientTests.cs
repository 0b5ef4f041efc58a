/*
 * Test the Simple JSon client side through Session.StartClient, which negotiates the Alarmus link,
 * opens the client port and connects a Client. Client messages are checked as the Alarmus packets
 * they become, Alarmus operator packets as the JSon AlarmCommand the client reads, and failures as
 * SysLog lines found by Host.HasLogged. The areas and priorities used come from the INI that Host
 * writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ASAS_JSon_Simple_Messages;
using Xunit;

namespace ASASServer.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Lets JSON be written with single quotes; every ' becomes ", so no value can hold a
        /// single quote.
        /// </summary>
        private static string Json(string sJSon)
        {
            return sJSon.Replace('\'', '"');
        }

        [Fact]
        public void ClientOutsideTheAddressRangeIsRejected()
        {
            // The test client connects to localhost, which lies outside 10.*.*.*.
            using (Session session = new Session("ClientAddressRange=10.*.*.*"))
            {
                session.Alarmus.Negotiate();
                session.Alarmus.Send(0x6101, "1");

                using (Client client = new Client(session.iClientPort))
                {
                    // The server closes the rejected connection, so Read meets the end of the
                    // stream and gives null.
                    Assert.Null(client.Read());
                }
                Assert.True(Host.HasLogged("was rejected (IP address was not valid)"));
            }
        }

        [Fact]
        public void ConnectAndDisconnectReachAlarmus()
        {
            using (Session session = new Session())
            {
                // StartClient has already consumed 0x7300 with "1", so the next 0x7300 is the one
                // sent after the client leaves.
                session.StartClient().Dispose();

                Assert.Equal("0", session.Alarmus.Expect(0x7300)[0]);
            }
        }

        [Fact]
        public void EchoTestGetsEchoAck()
        {
            using (Session session = new Session())
            using (Client client = session.StartClient())
            {
                client.Send(Json("{'MsgType':'EchoTest'}"));

                Assert.Equal(Json("{'MsgType':'EchoAck'}"), client.Read());
            }
        }

        [Fact]
        public void AlarmEventReachesAlarmusAndTheAlarmLog()
        {
            using (Session session = new Session())
            using (Client client = session.StartClient())
            {
                client.Send(Json("{'MsgType':'AlarmEvent','EventType':'Activate','Tag':'PUMP7','Name':'Pump 7','Description':'Stopped','Priority':5,'TimeStamp':'2026-01-02T03:04:05.000Z'}"));

                // Priority 5 maps to category 2 by [Category] 5=2, and tag PUMP7 takes area "Pump
                // station" from the PUMP entry of [Area].
                string[] saFields = session.Alarmus.Expect(0x7280);
                // The UTC time stamp is turned into local time and counted in seconds from
                // 1970-01-01 as it stands: under UTC+1, 03:04:05Z counts as 04:04:05.
                uint uiActive = (uint)(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
                Assert.Equal(new[] { "0", "0", "PUMP7", "", "Pump 7", "Stopped", "Pump station", "2" }, saFields.Take(8));
                Assert.Equal(uiActive.ToString(), saFields[12]);
                Assert.Equal("", saFields[14]);
                // 04:04:05+01:00 is the same instant as 03:04:05Z, so field 12 must not change
                // with the offset.
                client.Send(Json("{'MsgType':'AlarmEvent','EventType':'Activate','Tag':'PUMP7','Priority':5,'TimeStamp':'2026-01-02T04:04:05.000+01:00'}"));
                Assert.Equal(uiActive.ToString(), session.Alarmus.Expect(0x7280)[12]);

                // The log file is named by today's local date, and WaitFor polls until it holds
                // the line or Host.Timeout passes.
                string sAlarmLog = Path.Combine(Host.sDataPath, "AlarmLogFiles", "AlarmLog_" + DateTime.Now.ToString("yyyyMMdd") + ".Log");
                Host.WaitFor(() => File.Exists(sAlarmLog) && File.ReadAllText(sAlarmLog).Contains("0\tPUMP7\t"), "the AlarmLog line");
            }
        }

        [Fact]
        public void DeleteAndAlarmObjectUploadReachAlarmus()
        {
            using (Session session = new Session())
            using (Client client = session.StartClient())
            {
                client.Send(Json("{'MsgType':'AlarmEvent','EventType':'Delete','Tag':'PUMP7','Priority':5}"));
                // EventType Delete gives packet 0x7230 with "0" and the tag instead of an alarm
                // packet.
                Assert.Equal(new[] { "0", "PUMP7", "" }, session.Alarmus.Expect(0x7230));

                client.Send(Json("{'MsgType':'ServerCommandAndResponse','Command':'PrepareForFirstAlarmObject'}"));
                session.Alarmus.Expect(0x7200);
                client.Send(Json("{'MsgType':'AlarmObject','Status':'Removed','Tag':'VALVE1','Priority':5}"));
                client.Send(Json("{'MsgType':'AlarmObject','Status':'ActiveUnacked','Tag':'VALVE2','Name':'Valve 2','Priority':5}"));
                // Expect returns the first 0x7210, so VALVE2 coming first shows the Removed object
                // sent none; ActiveUnacked is "1" in field 3, and area "Valves" comes from the
                // VALVE prefix.
                Assert.Equal(new[] { "", "0", "VALVE2", "1", "Valve 2", "", "Valves", "2" }, session.Alarmus.Expect(0x7210).Take(8));
                client.Send(Json("{'MsgType':'ServerCommandAndResponse','Command':'LastAlarmObjectHasBeenSent'}"));
                session.Alarmus.Expect(0x7220);
            }
        }

        [Fact]
        public void BadMessagesAreLoggedAndTheClientStays()
        {
            using (Session session = new Session())
            using (Client client = session.StartClient())
            {
                client.Send(Json("{'MsgType':'AlarmEvent','EventType':'Explode','Tag':'PUMP7','Priority':5}"));
                client.Send(Json("{'MsgType':'AlarmEvent','EventType':'Activate','Tag':'PUMP8','Priority':7}"));
                client.Send(Json("{'MsgType':'AlarmObject','Status':'Broken','Tag':'PUMP9','Priority':5}"));
                client.Send(Json("{'MsgType':'AlarmEvent','EventType':'Activate','Tag':'PUMP6','Priority':5,'TimeStamp':'yesterday'}"));
                client.Send(Json("{'MsgType':'Unheard'}"));
                client.Send("this is no JSON");
                // The valid EchoTest goes last, so its EchoAck proves the connection outlived
                // every bad message before it.
                client.Send(Json("{'MsgType':'EchoTest'}"));

                Assert.Equal(Json("{'MsgType':'EchoAck'}"), client.Read());
                Assert.True(Host.HasLogged("Invalid AlarmEvent EventType: Explode"));
                // Priority 7 maps to category -3 in the INI, and that event is dropped.
                Assert.True(Host.HasLogged("Priority '7' was not valid, alarm event was thrown (PUMP8)"));
                Assert.True(Host.HasLogged("Invalid AlarmObject Status: Broken"));
                Assert.True(Host.HasLogged("JSon messagetype was unknown: Unheard"));
                Assert.True(Host.HasLogged("JSon header was bad: this is no JSON"));
                Assert.True(Host.HasLogged(Json("'yesterday'}, err: System.FormatException")));
                // The time stamp 'yesterday' fails to parse with FormatException, and no alarm is
                // sent for PUMP6.
                Assert.False(Host.HasLogged("Sent alarm to Alarmus (PUMP6)"));
            }
        }

        [Fact]
        public void ClientThatDoesNotAnswerEchoTestIsClosed()
        {
            // A 1 s echo interval and a 1 s ack timeout; the client never answers, so the server
            // should close it.
            using (Session session = new Session("ClientEchoTestInterval=1\nClientAckEchoTimeout=1"))
            using (Client client = session.StartClient())
            {
                // StartClient has read RequestAllAlarmObjects, so the next message is the server's
                // EchoTest.
                Assert.Equal(Json("{'MsgType':'EchoTest'}"), client.Read());

                Assert.Null(client.Read());
                Host.WaitForLog("Client - Did not receive EchoAck in time");
            }
        }

        [Fact]
        public void OperatorCommandsReachTheClient()
        {
            // The command's TimeStamp keeps the ISO 8601 form under a culture with another calendar.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
            // The default culture applies to every thread started without its own, including
            // Run's, so it is reset even if the test fails.
            try
            {
                OperatorCommands();
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        private static void OperatorCommands()
        {
            using (Session session = new Session())
            using (Client client = session.StartClient())
            {
                // Fields: time stamp, generated flag, tag, user name and workstation.
                session.Alarmus.Send(0x6112, "1767322800", "0", "PUMP7", "operator", "WS1");
                AlarmCommand command = nsASASServer.ASASServer.JSonSerializer.Deserialize<AlarmCommand>(client.Read());
                Assert.Equal(new[] { "Acknowledge", "PUMP7", "operator" }, new[] { command.Command, command.Tag, command.UserName });
                // Under th-TH a culture-formatted date would carry the Buddhist year, 543 more,
                // such as 2569 for 2026, so the Gregorian year shows the ISO form was kept.
                Assert.StartsWith(DateTime.UtcNow.Year + "-", command.TimeStamp);

                // An empty user name must come out as a null UserName; the Disable packet carries
                // one more field.
                session.Alarmus.Send(0x6111, "1767322800", "0", "VALVE2", "", "WS1", "1767326400");
                command = nsASASServer.ASASServer.JSonSerializer.Deserialize<AlarmCommand>(client.Read());
                Assert.Equal(new[] { "Disable", "VALVE2", null }, new[] { command.Command, command.Tag, command.UserName });
                // 24849 is 0x6111, the Disable packet type, in decimal.
                Host.WaitForLog("Alarmus - forward event (VALVE2/24849)");
            }
        }
    }
}
