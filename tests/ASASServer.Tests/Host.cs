using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using nsASASServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ASASServer.Tests
{
    /// <summary>
    /// Writes ASASServer.ini beside the exe under test and runs ASASServer.Run on a thread, as
    /// ASASServerService.Start does.
    /// </summary>
    public class Host : IDisposable
    {
        public static readonly string sDataPath = Path.Combine(Path.GetTempPath(), "ASASServerTests");
        public static readonly string sIniFile = Path.Combine(Path.GetDirectoryName(typeof(PrivateProfile).Assembly.Location), "ASASServer.ini");
        public const int Timeout = 10000;

        private Thread RunThread;

        public static void WriteIni(string sGeneral)
        {
            File.WriteAllText(sIniFile, "[General]\n" + sGeneral + "\nClientType=1\nDataPath=" + sDataPath +
                "\n[Area]\nPUMP=Pump station\nVALVE=Valves\n*=Other\n\n[Category]\n5=2\n7=-3\n");
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>
        /// Writes the INI file and creates the log folders, as Main does before it starts Run, and
        /// sets Run's statics as a new process has them, with a new SysLog and an empty log.
        /// </summary>
        public static void Prepare(string sGeneral)
        {
            WriteIni(sGeneral);
            foreach (string sPath in new[] { PrivateProfile.SysLogFilesPath(), PrivateProfile.AlarmLogFilesPath(), PrivateProfile.DebugFilesPath() })
                Directory.CreateDirectory(sPath);
            // SysLogAndDebug reads its paths once, so Run's SysLog is made anew from this INI.
            nsASASServer.ASASServer.SysLog = new SysLogAndDebug();
            nsASASServer.ASASServer.ClientConnection = null;
            nsASASServer.ASASServer.RunHasStopped = false;
        }

        public Host(string sGeneral)
        {
            Prepare(sGeneral);
            nsASASServer.ASASServer.IsRunning = true;
            RunThread = new Thread(nsASASServer.ASASServer.Run);
            RunThread.Start();
        }

        public static void WaitFor(Func<bool> bCondition, string sWhat)
        {
            DateTime dtEnd = DateTime.Now.AddMilliseconds(Timeout);
            while (!bCondition())
            {
                Assert.True(DateTime.Now < dtEnd, "Timed out waiting for " + sWhat);
                Thread.Sleep(20);
            }
        }

        public static bool HasLogged(string sText)
        {
            lock (nsASASServer.ASASServer.SysLog)
            {
                return nsASASServer.ASASServer.SysLog.sSysLogLines.Any(s => s.Contains(sText));
            }
        }

        public static void WaitForLog(string sText)
        {
            WaitFor(() => HasLogged(sText), "the log line '" + sText + "'");
        }

        public void Dispose()
        {
            WaitForLog("All threads where started");
            nsASASServer.ASASServer.IsRunning = false;
            Assert.True(RunThread.Join(Timeout), "Run did not stop");
            Assert.True(HasLogged("All threads have been stopped"));
        }
    }

    /// <summary>
    /// Plays the Alarmus server: a listener on a free loopback port, and packets of an 8-byte
    /// header and zero-ended fields.
    /// </summary>
    public class Alarmus : IDisposable
    {
        public static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        public TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        public TcpClient Link;
        public NetworkStream Stream;

        public Alarmus()
        {
            Listener.Start();
        }

        public string Address
        {
            get { return "localhost:" + ((IPEndPoint)Listener.LocalEndpoint).Port; }
        }

        public void Accept()
        {
            var accept = Listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Host.Timeout), "ASASServer did not connect to Alarmus");
            Link = accept.Result;
            Stream = Link.GetStream();
            Stream.ReadTimeout = Host.Timeout;
        }

        /// <summary>
        /// Accepts the link and answers its Welcome with a WelcomeRequest.
        /// </summary>
        public string[] Welcome(int iMaxVersion, int iWelcomeId)
        {
            Accept();
            string[] saWelcome = Expect(0x7100);
            Send(0x6100, "12290", iMaxVersion.ToString(), iWelcomeId.ToString(), "Test Alarmus");
            return saWelcome;
        }

        public void Negotiate()
        {
            Welcome(12290, 1);
            Assert.Equal("0", Expect(0x7300)[0]);
        }

        public void Send(int iType, params string[] saFields)
        {
            byte[] bPayload = Latin1.GetBytes(string.Concat(saFields.Select(s => s + "\0")));
            Stream.Write(BitConverter.GetBytes(bPayload.Length), 0, 4);
            Stream.Write(BitConverter.GetBytes(iType), 0, 4);
            Stream.Write(bPayload, 0, bPayload.Length);
        }

        private static byte[] ReadBytes(NetworkStream stream, int iCount)
        {
            byte[] bBuffer = new byte[iCount];
            for (int iRead = 0; iRead < iCount; )
            {
                int n = stream.Read(bBuffer, iRead, iCount - iRead);
                if (n <= 0)
                    return null;
                iRead += n;
            }
            return bBuffer;
        }

        /// <summary>
        /// Reads packets until one of type iType comes, and returns its fields.
        /// </summary>
        public string[] Expect(int iType)
        {
            while (true)
            {
                byte[] bHeader = ReadBytes(Stream, 8);
                Assert.True(bHeader != null, string.Format("The link closed before packet 0x{0:x4}", iType));
                byte[] bPayload = ReadBytes(Stream, BitConverter.ToInt32(bHeader, 0));
                if (BitConverter.ToInt32(bHeader, 4) == iType)
                    return Latin1.GetString(bPayload).Split('\0');
            }
        }

        /// <summary>
        /// True when ASASServer closes the link, skipping what it sends before that.
        /// </summary>
        public bool IsClosed()
        {
            try
            {
                while (Stream.Read(new byte[256], 0, 256) > 0)
                {
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (Link != null)
                Link.Close();
            Listener.Stop();
        }
    }

    /// <summary>
    /// Plays the local alarm source: Simple JSon messages, each ended by byte 0x0C. Its connection,
    /// made once the port opens, also serves as a setup client.
    /// </summary>
    public class Client : IDisposable
    {
        public TcpClient Connection = new TcpClient();
        public NetworkStream Stream;

        public Client(int iPort)
        {
            Host.WaitFor(() => Connect(iPort), "the client port to open");
            Stream = Connection.GetStream();
            Stream.ReadTimeout = Host.Timeout;
        }

        private bool Connect(int iPort)
        {
            try
            {
                Connection.Connect("localhost", iPort);
                return true;
            }
            catch (SocketException)
            {
                Connection = new TcpClient();
                return false;
            }
        }

        public void Send(string sJSon)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(sJSon + "\f");
            Stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The next message, or null when the connection closes.
        /// </summary>
        public string Read()
        {
            List<byte> message = new List<byte>();
            int iByte;
            while ((iByte = Stream.ReadByte()) != 0x0C)
            {
                if (iByte < 0)
                    return null;
                message.Add((byte)iByte);
            }
            return Encoding.UTF8.GetString(message.ToArray());
        }

        public void Dispose()
        {
            Connection.Close();
        }
    }

    /// <summary>
    /// Run with a test Alarmus, free client and setup ports, and a reconnect interval of 1 s.
    /// </summary>
    public class Session : IDisposable
    {
        public Alarmus Alarmus = new Alarmus();
        public int iClientPort = Host.FreePort();
        public int iSetupPort = Host.FreePort();
        private Host Host;

        public Session(string sGeneral = "")
        {
            Host = new Host(sGeneral + "\nAlarmusServerAddress=" + Alarmus.Address + "\nClientServerPort=" + iClientPort +
                "\nASASSetupServerPort=" + iSetupPort + "\nAlarmusReconnectInterval=1");
        }

        /// <summary>
        /// Negotiates the link, opens the client server and connects a client to it.
        /// </summary>
        public Client StartClient()
        {
            Alarmus.Negotiate();
            Alarmus.Send(0x6101, "1");
            Client client = new Client(iClientPort);
            Assert.Equal("1", Alarmus.Expect(0x7300)[0]);
            Assert.Contains("\"Command\":\"RequestAllAlarmObjects\"", client.Read());
            return client;
        }

        public void Dispose()
        {
            Host.Dispose();
            Alarmus.Dispose();
        }
    }
}
