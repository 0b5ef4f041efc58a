// A stand-in for the Alarmus server, so that ASASServer's alarm jobs can be run on one machine.
// It is not Alarmus: it only plays the server's side of the alarm source protocol. It takes one
// ASASServer connection at a time, prints every packet that it gets, answers Welcome with
// WelcomeRequest, and sends the packets that the lines typed on its standard input name.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlarmusStandIn
{
    public class Program
    {
        private const int PACKETTYPE_WELCOMEREQUEST = 0x6100;
        private const int PACKETTYPE_MODIFYCONFIGREQUEST = 0x6101;
        private const int PACKETTYPE_WELCOME = 0x7100;
        private const int PROTOCOLVERSION = 12290;

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private static NetworkStream networkStream;
        private static int iMaxVersion = PROTOCOLVERSION;
        private static int iWelcomeId = 1;

        public static int Main(string[] saArgs)
        {
            int iPort = 0;
            for (int i = 0; i < saArgs.Length; i++)
            {
                if (saArgs[i] == "--refuse")
                    iWelcomeId = 0;
                else if (saArgs[i] == "--max-version" && i + 1 < saArgs.Length)
                    iMaxVersion = int.Parse(saArgs[++i]);
                else
                    int.TryParse(saArgs[i], out iPort);
            }
            if (iPort <= 0 || iPort > 65535)
            {
                Console.WriteLine("Usage: mono AlarmusStandIn.exe <port> [--refuse] [--max-version <version>]");
                Console.WriteLine("Commands: start, stop, ack|disable|enable|activate|inactivate|remove <tag> <user>");
                return 1;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
            listener.Start();
            Console.WriteLine("Alarmus stand-in listening at port {0}", iPort);
            new Thread(ReadCommands) { IsBackground = true }.Start();

            while (true)
            {
                using (TcpClient tcpClient = listener.AcceptTcpClient())
                {
                    Console.WriteLine("ASASServer {0} connected", tcpClient.Client.RemoteEndPoint);
                    networkStream = tcpClient.GetStream();
                    try
                    {
                        byte[] bHeader;
                        while ((bHeader = ReadBytes(8)) != null)
                        {
                            int iType = BitConverter.ToInt32(bHeader, 4);
                            byte[] bPayload = ReadBytes(BitConverter.ToInt32(bHeader, 0));
                            if (bPayload == null)
                                break;
                            string[] saFields = Latin1.GetString(bPayload).Split('\0');
                            Console.WriteLine("<- 0x{0:x4}: {1}", iType, string.Join(" ", saFields.Take(saFields.Length - 1).Select(s => "[" + s + "]")));

                            if (iType == PACKETTYPE_WELCOME)
                                Send(PACKETTYPE_WELCOMEREQUEST, PROTOCOLVERSION.ToString(), iMaxVersion.ToString(), iWelcomeId.ToString(), "Alarmus stand-in");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Connection failed: {0}", e.Message);
                    }
                    networkStream = null;
                    Console.WriteLine("ASASServer disconnected");
                }
            }
        }

        private static byte[] ReadBytes(int iCount)
        {
            byte[] bBuffer = new byte[iCount];
            for (int iRead = 0; iRead < iCount; )
            {
                int n = networkStream.Read(bBuffer, iRead, iCount - iRead);
                if (n <= 0)
                    return null;
                iRead += n;
            }
            return bBuffer;
        }

        private static void Send(int iType, params string[] saFields)
        {
            NetworkStream stream = networkStream;
            if (stream == null)
            {
                Console.WriteLine("No ASASServer is connected");
                return;
            }
            byte[] bPayload = Latin1.GetBytes(string.Concat(saFields.Select(s => s + "\0")));
            byte[] bPacket = BitConverter.GetBytes(bPayload.Length).Concat(BitConverter.GetBytes(iType)).Concat(bPayload).ToArray();
            lock (stream)
            {
                stream.Write(bPacket, 0, bPacket.Length);
            }
            Console.WriteLine("-> 0x{0:x4}: {1}", iType, string.Join(" ", saFields.Select(s => "[" + s + "]")));
        }

        /// <summary>
        /// Each line typed on standard input sends a packet to the connected ASASServer.
        /// </summary>
        private static void ReadCommands()
        {
            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                string[] saWords = sLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (saWords.Length == 0)
                    continue;

                int iType;
                switch (saWords[0].ToLower())
                {
                    case "start": Send(PACKETTYPE_MODIFYCONFIGREQUEST, "1"); continue;
                    case "stop": Send(PACKETTYPE_MODIFYCONFIGREQUEST, "0"); continue;
                    case "enable": iType = 0x6110; break;
                    case "disable": iType = 0x6111; break;
                    case "ack": iType = 0x6112; break;
                    case "activate": iType = 0x6113; break;
                    case "inactivate": iType = 0x6114; break;
                    case "remove": iType = 0x6115; break;
                    default:
                        Console.WriteLine("Unknown command: {0}", saWords[0]);
                        continue;
                }
                if (saWords.Length < 3)
                {
                    Console.WriteLine("Usage: {0} <tag> <user>", saWords[0]);
                    continue;
                }

                // Time stamp, generated flag, tag, user name and workstation; Disable adds one UInt32.
                string sTimeStamp = ((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                if (iType == 0x6111)
                    Send(iType, sTimeStamp, "0", saWords[1], saWords[2], Environment.MachineName, "0");
                else
                    Send(iType, sTimeStamp, "0", saWords[1], saWords[2], Environment.MachineName);
            }
        }
    }
}
