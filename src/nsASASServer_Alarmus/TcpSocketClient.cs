/*
 * Holds the settings and the packet-type, event-type and status codes for a TCP link to an alarm
 * server, and starts a background thread running TcpSocketClientThread.RunThread once the
 * constructor has parsed the address and port. Every send method, the connection check and the
 * keep-alive timing lock this instance and act only when the worker has both a TcpClient and a
 * NetworkStream; otherwise they return false instead of throwing. Shutdown clears ThreadShouldRun,
 * closes the worker's stream and socket under the same lock, then waits for ThreadIsRunning to
 * become false. CyclicCleanup has to be called repeatedly with the elapsed time for keep-alives to
 * be sent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using nsASASServer;
using ASAS_JSon_Simple_Messages;
using System.Web.Script.Serialization;


namespace nsASASServer_Alarmus
{
	public class TcpSocketClient
    {


        /// <summary>
        /// Same unit as the iElapsedMillisecs added up in CyclicCleanup, so milliseconds; zero or a
        /// negative value turns keep-alives off.
        /// </summary>
        public int KeepAliveInterval;

        public int ReconnectInterval;

        public string Description;

        /// <summary>
        /// Shutdown busy-waits on this flag, so it stays false when the constructor never starts
        /// the thread, and Shutdown then returns at once.
        /// </summary>
        public bool ThreadIsRunning;

        /// <summary>
        /// Starts true; Shutdown sets it to false to ask the worker to stop.
        /// </summary>
        public bool ThreadShouldRun = true;

        /// <summary>
        /// Not the socket that the checks in this class read; they all test ClientThread.tcpClient
        /// instead.
        /// </summary>
        public TcpClient tcpClient;  

        /// <summary>
        /// Remains null when address parsing throws or the port is out of range, and every method
        /// here checks for that before using it.
        /// </summary>
        private TcpSocketClientThread ClientThread;

        public string AlarmSourceName;



        public IPAddress ServerAddress;
        public int ServerPort;

        public const int MAX_ALARMSOURCE_PACKET_LENGTH = 20480;


        // acceptable values for iPacketType                   

        public const int ALARMSOURCE_PACKET_TYPE_KEEPALIVE = 0x6000; //  Keep alive packet to avoid inactive connections to be closed by Alarmus
        public const int ALARMSOURCE_PACKET_TYPE_WELCOME = 0x6100; // Welcome packet, just sent when a client establishes a connection
        public const int ALARMSOURCE_PACKET_TYPE_ALARMSOURCESTATUS = 0x6101; // Client is sending his status to Alarmus

        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ENABLE = 0x6110; // Client is requesting enable alarm on the alarmobject
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_DISABLE = 0x6111; // Client is sending disable stuff
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ACK = 0x6112; // Client is requesting an ack on alarm
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ACTIVATE = 0x6113; // Client is support stuff for testing
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_INACTIVATE = 0x6114; // Client is support stuff for testing
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_DELETE = 0x6115; // to Alarmus: Given alarmobject tag should be deleted
        public const int ALARMSOURCE_PACKET_TYPE_RELOADALLOBJECTS = 0x6120; // From Alarmus: ReSend alarmobjects 
        public const int ALARMSOURCE_PACKET_TYPE_IDENTIFY = 0x7100; // Identifies the server 
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_BEGIN = 0x7200; // Client is starting to send one or more Alarmobjects
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECT = 0x7210;  // Client is sending an alarmobject 
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_END = 0x7220; // Client is telling that he has finnished sending a bunch of hot new alarmobjects
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECT_REMOVE = 0x7230; // Client is telling that he wants an alarmobject removed from the alarm list
        public const int ALARMSOURCE_PACKET_TYPE_NEW_EVENT = 0x7280; // Client is sending a new event
        public const int ALARMSOURCE_PACKET_TYPE_STATUS = 0x7300;

        /// <summary>
        /// Both bounds are equal, so the range allows exactly one protocol version value.
        /// </summary>
        public const int ALARM_SOURCE_PROTOCOL_MIN_VERSION = 0x3002;
        public const int ALARM_SOURCE_PROTOCOL_MAX_VERSION = 0x3002;

        /// <summary>
        /// Values for the iEventType argument of SendAlarmEvent.
        /// </summary>
        public const int EVENTTYPE_UNKNOWN = -1;
        public const int EVENTTYPE_INACTIVE = 0;
        public const int EVENTTYPE_ACTIVE = 1;
        public const int EVENTTYPE_ACKED = 2;
        public const int EVENTTYPE_DISABLE = 3;
        public const int EVENTTYPE_ENABLE = 4;

        // acceptable value for iStatus
        public const int ALARM_STATUS_UNKNOWN = -1;
        public const int ALARM_STATUS_NORMAL = 0;
        public const int ALARM_STATUS_ACTIVE_UNACKED = 1;
        public const int ALARM_STATUS_ACTIVE_ACKED = 2;
        public const int ALARM_STATUS_INACTIVE_UNACKED = 3;
        public const int ALARM_STATUS_DISABLED = 4;


        /// <summary>
        /// sServerAddress is split on ':' into a host part (field 0) and a port part (field 1); for
        /// example "alarmhost:5000" yields host "alarmhost" and port 5000.
        /// </summary>
        public TcpSocketClient(string sDescription, string sServerAddress, int iKeepAliveInterval, int iReconnectInterval, string sAlarmSourceName)
		{
            Description = sDescription;
            KeepAliveInterval = iKeepAliveInterval;
            ReconnectInterval = iReconnectInterval;
            AlarmSourceName = sAlarmSourceName;

            try
            {
                // GetHostAddresses also accepts a literal IP and returns it without a lookup. A
                // name that cannot be resolved throws here and goes to the catch, so no thread is
                // started.
                IPAddress[] allAdresses = Dns.GetHostAddresses(PrivateProfile.Item(sServerAddress,0,':'));
                foreach (IPAddress ipAddress in allAdresses)
                {
                    // Only the first IPv4 address is taken, so a host that has only IPv6 addresses
                    // leaves ServerAddress null.
                    if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ServerAddress = ipAddress;
                        break;
                    }

                }
                // This only logs, and execution continues with the port.
                if (ServerAddress == null)
                    ASASServer.SysLog.SysLog("Invalid IP or DNS address: " + PrivateProfile.Item(sServerAddress, 0, ':'));

                // int.Parse throws on an empty or non-numeric port part, and the catch below logs
                // it, leaving ClientThread null.
                ServerPort = int.Parse(PrivateProfile.Item(sServerAddress, 1, ':'));

                // Ports from 1 through 65535 start the worker. A port of 0 or 65536 skips it
                // without logging, so every later send returns false.
                if ((ServerPort > 0) && (ServerPort < 65536))
                {
                    // Thread starten
                    ThreadIsRunning = true;
                    ClientThread = new TcpSocketClientThread(this);
                    Thread myThread = new Thread(ClientThread.RunThread);
                    myThread.Start();
                }
            }
            catch (Exception Ex)
            {
                ASASServer.SysLog.SysLog("Invalid IP or DNS address: {0} (error: {1}", PrivateProfile.Item(sServerAddress, 0, ':'), Ex.Message);
            }


		}


        /// <summary>
        /// The flag is cleared before the socket is closed. Closing the NetworkStream makes a read
        /// blocked on it fail, which releases a worker waiting on the network.
        /// </summary>
        public void Shutdown()
        {
            ThreadShouldRun = false;
            lock (this)
            {
                if (ClientThread != null)
                    // first close the socket
                    CloseAndDeleteStreamAndSocket(ref ClientThread.networkStream, ref ClientThread.tcpClient);
            }

            // This wait has no timeout and polls every 10 ms, so Shutdown returns only after
            // ThreadIsRunning has been set back to false.
            while (ThreadIsRunning)
            {
                Thread.Sleep(10);
            }

        }


        /// <summary>
        /// Returns true only when the stream and socket exist and the worker reports
        /// ConnectionsIsNegotiated.
        /// </summary>
        public bool IsConnectedAndFine()
        {
            bool bIsConnected = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsConnected = ClientThread.ConnectionsIsNegotiated;
                }
            }
            return bIsConnected;
        }

        /// <summary>
        /// Framing and writing are done by ClientThread.SendPacket. The lock keeps this call from
        /// interleaving with other sends or with Shutdown closing the socket.
        /// </summary>
        public bool SendToAlarmus(int iPacketType, byte[] pPacket, int iPacketLength, bool bSendEvenIfWehaveNotNegotiatedConnection)
        {
            bool bIsSent = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsSent = ClientThread.SendPacket(iPacketType, pPacket, iPacketLength, bSendEvenIfWehaveNotNegotiatedConnection);
                }
            }
            return bIsSent;
        }


        public bool SendAlarmEvent(AlarmEvent alarmEvent, int iEventType)
        {
            bool bIsSent = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsSent = ClientThread.SendAlarmEvent(alarmEvent, iEventType);
                }
            }
            return bIsSent;
        }

        public bool SendAlarmObject(AlarmObject alarmObject, int iStatus)
        {
            bool bIsSent = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsSent = ClientThread.SendAlarmObject(alarmObject, iStatus);
                }
            }
            return bIsSent;
        }

        public bool SendDeleteAlarmObject(string sTag)
        {
            bool bIsSent = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsSent = ClientThread.SendDeleteAlarmObject(sTag);
                }
            }
            return bIsSent;
        }

        public bool SendAlarmobjectsBegin()
        {
            bool bIsSent = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsSent = ClientThread.SendAlarmobjectsBegin();
                }
            }
            return bIsSent;
        }

        public bool SendAlarmObjectsEnd()
        {
            bool bIsSent = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    bIsSent = ClientThread.SendAlarmObjectsEnd();
                }
            }
            return bIsSent;
        }


        /// <summary>
        /// The timer does not advance while there is no socket or stream. Example: with
        /// KeepAliveInterval 30000 and a call every 1000 ms, the 30th call brings the timer to
        /// 30000, sends an empty keep-alive and resets the timer to 0.
        /// </summary>
        public void CyclicCleanup(int iElapsedMillisecs)
        {
            lock (this)
            {
               if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    if (KeepAliveInterval > 0)
                    {
                        ClientThread.KeepAliveTimer = ClientThread.KeepAliveTimer + iElapsedMillisecs;

                        if (ClientThread.KeepAliveTimer >= KeepAliveInterval)
                        {
                            // The return value is ignored, so the timer below resets even when the
                            // send fails.
                            ClientThread.SendPacket(ALARMSOURCE_PACKET_TYPE_KEEPALIVE, null, 0, false);
                            ClientThread.KeepAliveTimer = 0;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Parameters are passed by ref so that the caller's fields are set to null. Because of
        /// this, the guards in the send methods see null after Shutdown and return false.
        /// </summary>
        public void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient)
        {
            if (networkStream != null)
            {
                try
                {
                    // If Close throws, the assignment that follows is skipped and the reference
                    // stays non-null. The exception is swallowed.
                    networkStream.Close();
                    networkStream = null;
                }
                catch
                {
                }
            }
            if (tcpClient != null)
            {
                try
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                catch
                {
                }
            }

        }

    }  // class TcpSocketClient
}  // namespace nsASASServer_Alarmus
