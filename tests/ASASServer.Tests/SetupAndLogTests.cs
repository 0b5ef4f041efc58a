/*
 * Runs the server's setup connection and its system log against a started session and a data
 * folder. It checks the text protocol a setup client receives and how log lines are written to the
 * daily file. It also checks how old log files are deleted by the date in their names.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using nsASASServer;
using Xunit;

namespace ASASServer.Tests
{
    public class SetupAndLogTests
    {
        [Fact]
        public void SetupClientGetsTheStoredAndTheNewLines()
        {
            using (Session session = new Session())
            using (Client setup = new Client(session.iSetupPort))
            {
                NetworkStream stream = setup.Stream;
                StringBuilder sbReceived = new StringBuilder();
                // Reads one byte at a time into sbReceived until the text appears anywhere in
                // everything read so far, so later calls and checks see the whole history. Each
                // byte is cast straight to a char. When ReadByte returns -1 at the end of the
                // stream, the test fails instead of looping forever.
                Func<string, string> ReadUntil = sText =>
                {
                    for (int iByte; !sbReceived.ToString().Contains(sText); sbReceived.Append((char)iByte))
                        Assert.True((iByte = stream.ReadByte()) >= 0, "The setup connection closed");
                    return sbReceived.ToString();
                };

                // On connect, the server first sends the two line limits and DEBUG_CLEAR, then the
                // stored log lines, ending with SYSLOG_REFILLED.
                Assert.StartsWith("SETTINGS_MAXDEBUGLINES\t500\r\nSETTINGS_MAXSYSLOGLINES\t500\r\nDEBUG_CLEAR\r\n", ReadUntil("SYSLOG_REFILLED\r\n"));
                Assert.Contains("\tAll threads where started\r\n", sbReceived.ToString());

                nsASASServer.ASASServer.SysLog.SysLog("A live line");
                // A line logged after the refill arrives as SYSLOG_ADD with today's date, and its
                // text follows after a tab.
                Assert.Contains("SYSLOG_ADD\t" + DateTime.Now.ToString("yyyy-MM-dd"), ReadUntil("\tA live line\r\n"));
            }
        }

        [Fact]
        public void SysLogMasksTabsAndLineBreaks()
        {
            Host.Prepare("");

            nsASASServer.ASASServer.SysLog.SysLog("one\ttwo\r\nthree");

            string sSysLog = Path.Combine(Host.sDataPath, "SysLogFiles", "SysLog_" + DateTime.Now.ToString("yyyyMMdd") + ".Log");
            // The tab, the CR and the LF each become one '?', so the stored entry stays one line
            // ending in LF.
            Assert.Contains(" one?two??three\n", File.ReadAllText(sSysLog));
        }

        [Fact]
        public void DeleteLogFilesKeepsNewerAndUnreadableNames()
        {
            string sPath = Path.Combine(Host.sDataPath, "DeleteTest");
            Directory.CreateDirectory(sPath);
            string[] saNames = { "SysLog_" + DateTime.Now.AddDays(-11).ToString("yyyyMMdd") + ".Log", "SysLog_" + DateTime.Now.AddDays(-9).ToString("yyyyMMdd") + ".Log", "SysLog_2026xx01.Log" };
            foreach (string sName in saNames)
                File.WriteAllText(Path.Combine(sPath, sName), "");

            // With a 10-day limit, the file dated 11 days back is deleted and the one 9 days back
            // is kept. A name whose date part is not all digits is kept too.
            nsASASServer.ASASServer.SysLog.DeleteLogFiles(sPath, "SysLog_????????.Log", 10);

            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(saNames, sName => File.Exists(Path.Combine(sPath, sName))));
        }
    }
}
