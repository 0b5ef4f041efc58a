/*
 * Runs one TCP listener on a background thread that serves one client at a time. The constructor
 * checks the port and starts RunThread. RunThread accepts a connection, replays the current debug
 * and syslog settings and stored lines, then reads newline-terminated lines until the client
 * closes or the server stops. CyclicCleanup sends keep-alive newlines, and Shutdown stops the
 * thread. The server and its thread share the listener, stream, client and running flags.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace nsASASServer_ASASSetup
{
	public class TcpSocketServer
	{
		public int ListenPort;
		public int KeepAliveInterval;
		public string Description;
		public TcpSocketServerThread SocketServerThread;
		public bool ThreadShouldRun = true;
		public bool ThreadIsRunning;
		public TcpListener listener;

		public TcpSocketServer(string sDescription, int iListenPort, int iKeepAliveInterval)
		{
			Description = sDescription;
			ListenPort = iListenPort;
			KeepAliveInterval = iKeepAliveInterval;
			// A port outside 1..65535 leaves SocketServerThread null and starts no thread, so
			// Shutdown and CyclicCleanup then find nothing to act on.
			if(iListenPort < 1 || iListenPort > 65535)
			{
				nsASASServer.ASASServer.SysLog.SysLog(Description + " - not used (illegal portnumber)");
				return;
			}
			try
			{
				lock(this)
				{
					SocketServerThread = new TcpSocketServerThread(this);
					new Thread(SocketServerThread.RunThread).Start();
				}
			}
			catch(SocketException e)
			{
				nsASASServer.ASASServer.SysLog.SysLog(Description + " - could not create socket server thread: {0}",
					e.Message);
			}
		}
		/// <summary>
		/// ThreadShouldRun is cleared first. Stopping the listener and closing the stream then
		/// makes a blocked AcceptTcpClient or Read throw, so RunThread leaves its loops. The wait
		/// ends once RunThread clears ThreadIsRunning.
		/// </summary>
		public void Shutdown()
		{
			ThreadShouldRun = false;
			lock(this)
			{
				if(listener != null)
					listener.Stop();
				if(SocketServerThread != null)
					nsASASServer.TCPHelper.CloseAndDeleteStreamAndSocket(ref SocketServerThread.networkStream, ref SocketServerThread.tcpClient);
			}
			while(ThreadIsRunning)
			{
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Adds the elapsed time to the thread's timer and sends one newline when it reaches
		/// KeepAliveInterval. For example, an interval of 5000 with calls every 1000 ms sends on
		/// every fifth call. An interval of zero or less, or no connected client, turns this off.
		/// </summary>
		public void CyclicCleanup(int iElapsedMillisecs)
		{
			lock(this)
			{
				if(SocketServerThread != null && SocketServerThread.tcpClient != null && SocketServerThread.networkStream != null && KeepAliveInterval > 0)
				{
					SocketServerThread.KeepAliveTimer += iElapsedMillisecs;
					if(SocketServerThread.KeepAliveTimer >= KeepAliveInterval)
					{
						SocketServerThread.SendString("\n");
						SocketServerThread.KeepAliveTimer = 0;
					}
				}
			}
		}
	}

	public class TcpSocketServerThread
	{
		public TcpSocketServer SocketServer;
		public TcpClient tcpClient;
		public NetworkStream networkStream;
		public int KeepAliveTimer;
		public string sClientIP = "";
		private const int BUFLENGTH = 4096;
		private byte[] inBuffer = new byte[BUFLENGTH];
		private int inBufferLength;
		public Encoding encoding;
		private string inString;
		/// <summary>
		/// The server is marked as running before the thread starts, so a Shutdown right after
		/// construction still waits for RunThread.
		/// </summary>
		public TcpSocketServerThread(TcpSocketServer tssSocketServer)
		{
			SocketServer = tssSocketServer;
			SocketServer.ThreadIsRunning = true;
		}

		/// <summary>
		/// Returns false when no stream is open. A failed write closes the connection and is
		/// logged.
		/// </summary>
		public bool SendString(string SendString)
		{
			bool bRetval = false;
			byte[] bytes;

			lock(this)
			{
				if(networkStream != null)
				{
					try
					{
						bytes = encoding.GetBytes(SendString);
						networkStream.Write(bytes, 0, bytes.GetLength(0));
						bRetval = true;
					}
					catch (Exception e)
					{
						nsASASServer.TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
						nsASASServer.ASASServer.SysLog.SysLog("{0} - could not send data: {1}",
							SocketServer.Description,
							e.Message);
					}
				}
			}
			return(bRetval);
		}

		public void RunThread()
		{
			int i;
			string[] sa;
			try
			{
				SocketServer.listener = new TcpListener(IPAddress.Any, SocketServer.ListenPort);
				SocketServer.listener.Start();
				nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - waiting for connection at port {0}", SocketServer.ListenPort.ToString());
			}
			catch (Exception e)
			{
				nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - could not set socket (port {0}) in listening mode: {1}",
					SocketServer.ListenPort,
					e.Message);
				// Clearing the flag on listen failure lets Shutdown's wait loop end.
				SocketServer.ThreadIsRunning = false;
				return;
			}
			int j, k, l;
			while(SocketServer.ThreadShouldRun)
			{
				try
				{
					tcpClient = SocketServer.listener.AcceptTcpClient();
					// The per-connection counters are reset under the server lock because
					// CyclicCleanup reads them from another thread.
					lock(SocketServer)
					{
						KeepAliveTimer = 0;
						inBufferLength = 0;
						networkStream = tcpClient.GetStream();
					}
					if(networkStream != null)
					{
						try
						{
							encoding = Encoding.GetEncoding("IBM437");
						}
						catch{};
						sClientIP = ((IPEndPoint)(tcpClient.Client.RemoteEndPoint)).Address.ToString() + ":" + ((IPEndPoint)(tcpClient.Client.RemoteEndPoint)).Port;
						// The replay runs inside a lock on the SysLog object. Each list is
						// bracketed with CLEAR and REFILLED markers so the client can rebuild its
						// views.
						lock(nsASASServer.ASASServer.SysLog)
						{
							SendString("SETTINGS_MAXDEBUGLINES\t" + nsASASServer.ASASServer.SysLog.MaxDebugLines + "\r\n");
							SendString("SETTINGS_MAXSYSLOGLINES\t" + nsASASServer.ASASServer.SysLog.MaxSysLogLines + "\r\n");
							SendString("DEBUG_CLEAR\r\n");
							foreach(string s in nsASASServer.ASASServer.SysLog.DebugSourceOrDestinations)
							{
								SendString("DEBUG_ADD_SOURCEORDESTINATION\t");
								SendString(s);
								SendString("\r\n");
							}
							foreach(string s in nsASASServer.ASASServer.SysLog.sDebugLines)
							{
								SendString(s);
							}
							SendString("DEBUG_REFILLED\r\n");
							SendString("SYSLOG_CLEAR\r\n");
							foreach(string s in nsASASServer.ASASServer.SysLog.sSysLogLines)
							{
								SendString(s);
							}
							SendString("SYSLOG_REFILLED\r\n");
						}
						nsASASServer.ASASServer.SysLog.SysLog("{0} - client {1} connected", SocketServer.Description, sClientIP);
						while(SocketServer.ThreadShouldRun)
						{
							//
							// Läs alla tecken tills man finner en 0x0a
							i = networkStream.Read(inBuffer, inBufferLength, BUFLENGTH - (inBufferLength));
							// Read appends after any partial line left over. A return of zero
							// means the client closed, which ends this connection.
							if(i <= 0)
								break;
							inBufferLength += i;
							// Each 0x0A ends a line. The bytes before it are decoded and stripped
							// of NUL and CR. The bytes after it are shifted to the buffer start,
							// and the scan restarts at 0. For example, the bytes A B LF C give
							// line AB and leave C alone with length 1.
							for(j = 0 ; j < inBufferLength ; )
							{
								if(inBuffer[j] == 0x0a)
								{
									inString = encoding.GetString(inBuffer, 0, j);
									inString = inString.Replace("\0", "");
									inString = inString.Replace("\r", "");
									sa = inString.Split('\t');
									if(sa.GetLength(0) < 1)
									{
										// bad packet
										return;
									}
									j++;
									inBufferLength -= j;
									for(k = 0, l = j, i = inBufferLength ; i > 0 ; i--)
									{
										inBuffer[k] = inBuffer[l];
										k++;
										l++;
									}
									j = 0;
								}
								else
									j++;
							}
							// A full 4096-byte buffer holding no newline is logged and discarded,
							// since the next Read would have no room left.
							if(inBufferLength == BUFLENGTH)
							{
								nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - för många tecken per rad");
								inBufferLength = 0;
							}
						}
					}
				}
				catch(Exception e)
				{
					if(networkStream != null)
					{
						nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - client " + sClientIP + " some error occured: {0}", e.Message);
					}
				}
				// This runs after every pass, including a failed accept, so the connection is
				// released before the next AcceptTcpClient. The 100 ms pause keeps a failing
				// listener from looping tightly.
				if(sClientIP.Length > 0)
				{
					nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - client " + sClientIP + " was closed");
					sClientIP = "";
				}
				nsASASServer.TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
				Thread.Sleep(100);
			}
			SocketServer.ThreadIsRunning = false;
		}

	}
}
