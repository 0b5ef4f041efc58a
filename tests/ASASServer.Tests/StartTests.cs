/*
 * Starts and stops the server through the service object's Start and Stop, and through Run alone
 * with settings that end it early. It also installs and removes a Windows service under a
 * throwaway name. Settings are written through Host with free ports, and results are checked
 * mostly through what the server has logged.
 */
using System.ComponentModel;
using System.Threading;
using nsASASServer;
using Xunit;

namespace ASASServer.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConsoleStartRunsUntilStopped()
        {
            // Each port comes from Host.FreePort, so the client port, the setup port and the
            // Alarmus address do not clash with other listeners.
            string sGeneral = "ClientServerPort=" + Host.FreePort() + "\nASASSetupServerPort=" + Host.FreePort() + "\nAlarmusServerAddress=localhost:" + Host.FreePort();
            Host.Prepare(sGeneral);
            ASASServerService AppToRun = new ASASServerService();

            AppToRun.Start();
            Host.WaitForLog("All threads where started");
            // No ClientType is set here, so this is the type the server picks when none is given.
            Assert.True(Host.HasLogged("We run as ClientType 'Simple JSon'"));
            // Stop runs on a background thread, so a Stop that never returns fails the Join
            // timeout instead of hanging the test run.
            Thread StopThread = new Thread(AppToRun.Stop) { IsBackground = true };
            StopThread.Start();
            Assert.True(StopThread.Join(Host.Timeout), "Stop did not return");

            Assert.True(Host.HasLogged("All threads have been stopped"));

            // A Stop that comes while Run is still starting ends it too.
            Host.Prepare(sGeneral);
            AppToRun.Start();
            StopThread = new Thread(AppToRun.Stop) { IsBackground = true };
            StopThread.Start();
            Assert.True(StopThread.Join(Host.Timeout), "Stop during the start did not return");
        }

        [Fact]
        public void RunWithoutSetupPortStartsAndStops()
        {
            using (new Host("AlarmusServerAddress=localhost:" + Host.FreePort()))
            {
                // The settings give no ASASSetupServerPort, so the setup listener is skipped.
                // Leaving the using block disposes the Host.
                Host.WaitForLog("ASAS_Setup - not used (illegal portnumber)");
            }
        }

        [Fact]
        public void NimbusClientTypeEndsRun()
        {
            Host.Prepare("ClientType=0");
            // Run is called on its own thread so that the Join timeout catches a Run that does not
            // return by itself.
            Thread RunThread = new Thread(nsASASServer.ASASServer.Run);

            RunThread.Start();

            Assert.True(RunThread.Join(Host.Timeout), "join");
            Assert.True(nsASASServer.ASASServer.RunHasStopped, "stopped");
            Assert.True(Host.HasLogged("ClientType Nimbus is not implemented"));
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void InstallAndUninstallService()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run uses a new service
            // name.
            string sName = "ASASServerTest" + System.Guid.NewGuid().ToString("N");

            ServiceHelpStuff.InstallService(sName, "Test service", "", "");
            Assert.True(ServiceHelpStuff.IsServiceInstalled(sName));
            // Installing a name that already exists fails with Win32Exception, and so does
            // uninstalling a name that is already gone.
            Assert.Throws<Win32Exception>(() => ServiceHelpStuff.InstallService(sName, "Test service", "", ""));

            ServiceHelpStuff.UnInstallService(sName);
            Assert.False(ServiceHelpStuff.IsServiceInstalled(sName));
            Assert.Throws<Win32Exception>(() => ServiceHelpStuff.UnInstallService(sName));
        }
    }
}
