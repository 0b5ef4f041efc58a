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
            {
                TcpClient setup = new TcpClient();
                Host.WaitFor(() => { try { setup.Connect("localhost", session.iSetupPort); return true; } catch (SocketException) { return false; } }, "the setup port");
                NetworkStream stream = setup.GetStream();
                stream.ReadTimeout = Host.Timeout;
                StringBuilder sbReceived = new StringBuilder();
                Func<string, string> ReadUntil = sText =>
                {
                    while (!sbReceived.ToString().Contains(sText))
                        sbReceived.Append((char)stream.ReadByte());
                    return sbReceived.ToString();
                };

                Assert.StartsWith("SETTINGS_MAXDEBUGLINES\t500\r\nSETTINGS_MAXSYSLOGLINES\t500\r\nDEBUG_CLEAR\r\n", ReadUntil("SYSLOG_REFILLED\r\n"));
                Assert.Contains("\tAll threads where started\r\n", sbReceived.ToString());

                nsASASServer.ASASServer.SysLog.SysLog("A live line");
                Assert.Contains("SYSLOG_ADD\t" + DateTime.Now.ToString("yyyy-MM-dd"), ReadUntil("\tA live line\r\n"));
                setup.Close();
            }
        }

        [Fact]
        public void SysLogMasksTabsAndLineBreaks()
        {
            Host.Prepare("");

            nsASASServer.ASASServer.SysLog.SysLog("one\ttwo\r\nthree");

            string sSysLog = Path.Combine(Host.sDataPath, "SysLogFiles", "SysLog_" + DateTime.Now.ToString("yyyyMMdd") + ".Log");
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

            nsASASServer.ASASServer.SysLog.DeleteLogFiles(sPath, "SysLog_????????.Log", 10);

            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(saNames, sName => File.Exists(Path.Combine(sPath, sName))));
        }
    }
}
