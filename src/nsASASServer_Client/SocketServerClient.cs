/*
 * Listens on a TCP port for one client at a time and bridges it to the Alarmus connection.
 * RunThread accepts a client, rejects it if its address falls outside
 * ASASServer.sClientAddressRange, and reports connect and disconnect to Alarmus as status packets.
 * It splits incoming bytes into packets on a per-protocol terminator: LF for Nimbus, form feed for
 * Simple JSon. JSON packets go to ReceivedPacketSimpleJSon, which turns them into Alarmus calls.
 * SendPacket frames outgoing text the same way, and CyclicCleanup runs the EchoTest/EchoAck
 * liveness check.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ASAS_JSon_Simple_Messages;

namespace nsASASServer_Client
{
	public class TcpSocketServer
	{
		public int ListenPort;
		public int ClientAckEchoTimeout;
		public int ClientEchoTestInterval;
		public string Description;
		public TcpSocketServerThread SocketServerThread;
		public bool ThreadShouldRun = true;
		public bool ThreadIsRunning;
		public TcpListener listener;

		public TcpSocketServer(string sDescription, int iListenPort, int iClientAckEchoTimeout, int iClientEchoTestInterval)
		{
			Description = sDescription;
			ListenPort = iListenPort;
			ClientAckEchoTimeout = iClientAckEchoTimeout;
			ClientEchoTestInterval = iClientEchoTestInterval;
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
		/// Returns false without sending when no client is connected. It holds the server lock,
		/// which RunThread also takes when installing a new connection.
		/// </summary>
		public bool SendToClient(string sSendString)
		{
			bool bRetval = false;

			lock(this)
			{
				if(SocketServerThread != null && SocketServerThread.tcpClient != null && SocketServerThread.networkStream != null)
				{
					bRetval = SocketServerThread.SendPacket(sSendString);
				}
			}
			return(bRetval);
		}

		/// <summary>
		/// Drives the liveness check for Simple JSon clients only. ClientAckEchoTimer above zero
		/// means an EchoAck is awaited and counts down. Otherwise ClientEchoTestTimer counts up
		/// toward the interval. For example, with an interval of 10000, a timeout of 3000 and 1000
		/// ms ticks, the tenth tick sends EchoTest and arms 3000. With no ack, the third tick after
		/// that reaches 0 and drops the client.
		/// </summary>
		public void CyclicCleanup(int iElapsedMillisecs)
		{
			lock(this)
			{
				if(SocketServerThread != null && SocketServerThread.tcpClient != null && SocketServerThread.networkStream != null && nsASASServer.ASASServer.iClientType == (int)(nsASASServer.enumProtocolType.SimpleJSon_under_TCP))
				{
					if(SocketServerThread.ClientAckEchoTimer > 0)
					{
						SocketServerThread.ClientAckEchoTimer -= iElapsedMillisecs;
						if(SocketServerThread.ClientAckEchoTimer <= 0)
						{
							// Closing the stream makes RunThread's blocked Read fail, which ends
							// that connection and sends status 0 to Alarmus.
							lock(SocketServerThread)
							{
								nsASASServer.TCPHelper.CloseAndDeleteStreamAndSocket(ref SocketServerThread.networkStream, ref SocketServerThread.tcpClient);
							}
							nsASASServer.ASASServer.SysLog.SysLog(SocketServerThread.SocketServer.Description + " - Did not receive EchoAck in time");
							SocketServerThread.ClientAckEchoTimer = 0;
						}
					}
					// A new EchoTest is scheduled only while no ack is pending. The ack timer is
					// armed before sending, so a fast EchoAck clears it rather than being
					// overwritten. A timeout of zero arms nothing, so the tests then never time
					// out.
					if(ClientEchoTestInterval > 0 && SocketServerThread.ClientAckEchoTimer == 0)
					{
						SocketServerThread.ClientEchoTestTimer += iElapsedMillisecs;
						if(SocketServerThread.ClientEchoTestTimer >= ClientEchoTestInterval)
						{
							SocketServerThread.ClientAckEchoTimer = SocketServerThread.SocketServer.ClientAckEchoTimeout;
							SocketServerThread.SendPacket(nsASASServer.ASASServer.JSonSerializer.Serialize(new ASAS_JSon_Simple_Messages.EchoTest()));
				
							SocketServerThread.ClientEchoTestTimer = 0;
						}
					}
				}
			}
		}
	}

	public class TcpSocketServerThread
	{
		public static string[] ProtocolType = {"Nimbus", "Simple JSon"};
		public TcpSocketServer SocketServer;
		public TcpClient tcpClient;
		public NetworkStream networkStream;
		public string sClientIP = "";
		public string sUserName = "";
		public int ClientEchoTestTimer;
		public int ClientAckEchoTimer;
		private const int BUFLENGTH = 4096;
		private byte[] inBuffer = new byte[BUFLENGTH];
		private int inBufferLength;
		public Encoding encoding;
		/// <summary>
		/// This buffer is reused for the connect and disconnect status packets, and its length is
		/// reset to 0 before each one is built.
		/// </summary>
		private const int AlarmusSendBufferLengthBIG = 20480;
		private byte[] AlarmusSendBuffer = new byte[AlarmusSendBufferLengthBIG];
		private int AlarmusSendBufferLength;
		public TcpSocketServerThread(TcpSocketServer tssSocketServer)
		{
			SocketServer = tssSocketServer;
			SocketServer.ThreadIsRunning = true;
			encoding = Encoding.GetEncoding("iso-8859-1");
		}

		/// <summary>
		/// Frames one message for the active protocol. Nimbus writes the text in ISO-8859-1 with no
		/// terminator added. Simple JSon writes UTF-8 bytes followed by one 0x0C byte, the
		/// terminator RunThread splits on. Both paths log the bytes through SysLog.Debug first. Any
		/// other iClientType writes nothing and returns false. A write error closes the connection,
		/// so later calls return false until a new client is accepted.
		/// </summary>
		public bool SendPacket(string sSendString)
		{
			bool bRetval = false;
			byte[] bytes;
			byte[] bEndChar;

			lock(this)
			{
				if(networkStream != null)
				{
					try
					{
						switch(nsASASServer.ASASServer.iClientType)
						{
							case (int)nsASASServer.enumProtocolType.Nimbus:
								bytes = encoding.GetBytes(sSendString);
								nsASASServer.ASASServer.SysLog.Debug(nsASASServer.enumDebugType.SendData,
																			SocketServer.Description,
																			sClientIP,
																			bytes,
																			0,
																			bytes.GetLength(0),
																			null,
																			false);
								networkStream.Write(bytes, 0, bytes.GetLength(0));
								bRetval = true;
								break;
							case (int)nsASASServer.enumProtocolType.SimpleJSon_under_TCP:
								bytes = Encoding.UTF8.GetBytes(sSendString);
								bEndChar = new byte[] {0x0C};
								nsASASServer.ASASServer.SysLog.Debug(nsASASServer.enumDebugType.SendData,
																			SocketServer.Description,
																			sClientIP,
																			bytes,
																			0,
																			bytes.GetLength(0),
																			null,
																			false);
								networkStream.Write(bytes, 0, bytes.GetLength(0));
								nsASASServer.ASASServer.SysLog.Debug(nsASASServer.enumDebugType.SendData,
																			SocketServer.Description,
																			sClientIP,
																			bEndChar,
																			0,
																			1,
																			null,
																			false);
								networkStream.Write(bEndChar, 0, 1);
								bRetval = true;
								break;
						}
					}
					catch (Exception e)
					{
						nsASASServer.TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
						nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - could not send data: " + e.Message);
					}
				}
			}
			return(bRetval);
		}

		public void RunThread()
		{
		  byte cEndChar;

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
				SocketServer.ThreadIsRunning = false;
				return;
			}
			int j, k;
			while(SocketServer.ThreadShouldRun)
			{
				// The terminator is chosen before each accept from the current iClientType, so a
				// protocol change takes effect with the next connection. An unlisted type keeps
				// LF.
				cEndChar = 0x0a;
				switch(nsASASServer.ASASServer.iClientType)
				{
					case (int)nsASASServer.enumProtocolType.Nimbus:
						cEndChar = 0x0a;
						break;
					case (int)nsASASServer.enumProtocolType.SimpleJSon_under_TCP:
						cEndChar = 0x0c;
						break;
				}
				try
				{
					tcpClient = SocketServer.listener.AcceptTcpClient();
					lock(SocketServer)
					{
						ClientEchoTestTimer = 0;
						ClientAckEchoTimer = 0;
						inBufferLength = 0;
						networkStream = tcpClient.GetStream();
						sClientIP = ((IPEndPoint)(tcpClient.Client.RemoteEndPoint)).Address.ToString() + ":" + ((IPEndPoint)(tcpClient.Client.RemoteEndPoint)).Port.ToString();
						string sRange = nsASASServer.ASASServer.sClientAddressRange;
						string[] rangeNumbers = sRange.Split('.');
						string[] currentNumbers = ((IPEndPoint)(tcpClient.Client.RemoteEndPoint)).Address.ToString().Split('.');
						if(rangeNumbers.Length == 4 && currentNumbers.Length == 4)
						{
							for(k = 0; k < 4 ; k++)
							{
								if(rangeNumbers[k] != currentNumbers[k] && rangeNumbers[k] != "*")
								{
									break;
								}
							}
							// A rejected client loses its stream and sClientIP, so the connected
							// handling and both logs are skipped. The cleanup after the try still
							// closes its socket.
							if(k < 4 )
							{
								nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - client " + sClientIP + " was rejected (IP address was not valid)");
								networkStream = null;
								sClientIP = "";
							}
						}
					}
					if(networkStream != null)
					{
						encoding = Encoding.GetEncoding("iso-8859-1");
						nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - client " + sClientIP + " connected");
						//
						// Skicka connected to Alarmus
						AlarmusSendBufferLength = 0;
						// Status value 1 tells Alarmus a client is connected; the matching 0
						// follows the try.
						nsASASServer.TCPHelper.Int32toStringPacket(ref AlarmusSendBuffer, ref AlarmusSendBufferLength, 1);
						nsASASServer.ASASServer.AlarmusConnection.SendToAlarmus(nsASASServer_Alarmus.TcpSocketClient.ALARMSOURCE_PACKET_TYPE_STATUS, AlarmusSendBuffer, AlarmusSendBufferLength, true);

						switch(nsASASServer.ASASServer.iClientType)
						{
							case (int)nsASASServer.enumProtocolType.SimpleJSon_under_TCP:
								SendPacket(nsASASServer.ASASServer.JSonSerializer.Serialize(new ASAS_JSon_Simple_Messages.ServerCommandAndResponse("RequestAllAlarmObjects", null)));
								break;
						}
						while(SocketServer.ThreadShouldRun)
						{
							//
							// Läs alla tecken tills man finner en 0x0a

							k = networkStream.Read(inBuffer, inBufferLength, BUFLENGTH - (inBufferLength));
							// Read appends after any unfinished packet. A return of zero means the
							// peer closed.
							if(k <= 0)
								break;
							nsASASServer.ASASServer.SysLog.Debug(nsASASServer.enumDebugType.ReadData, SocketServer.Description,
																				sClientIP, inBuffer, inBufferLength, k, null, false);
							inBufferLength += k;
							bool bRestart;
							// Each pass finds the first terminator, dispatches the bytes before
							// it, shifts the rest to the front and rescans from 0. For example, X
							// Y FF Z W FF Q gives XY, then ZW, and leaves Q with length 1 for the
							// next Read.
							do
							{
								bRestart = false;
								for(j = 0 ; j < inBufferLength ; j++)
								{
									if(inBuffer[j].CompareTo(cEndChar) == 0)
									{
										switch(nsASASServer.ASASServer.iClientType)
										{
											case (int)nsASASServer.enumProtocolType.Nimbus:
												string newPacket = encoding.GetString(inBuffer, 0, j);
												newPacket = newPacket.Replace("\0", "");
												newPacket = newPacket.Replace("\r", "");
												newPacket = newPacket.Replace("\t", "");
												ReceivedPacketNimbus(newPacket);
												break;
											case (int)nsASASServer.enumProtocolType.SimpleJSon_under_TCP:
												string newJSonPacket = Encoding.UTF8.GetString(inBuffer, 0, j);
												ReceivedPacketSimpleJSon(newJSonPacket);
												break;
										}
										j++;
										inBufferLength -= j;
										if(inBufferLength > 0)
											Buffer.BlockCopy(inBuffer, j, inBuffer, 0, inBufferLength);
										bRestart = true;
										break;
									}
								}
							}
							while(bRestart && inBufferLength > 0);
							// A full buffer with no terminator is logged and dropped, since Read
							// would have no room left.
							if(inBufferLength == BUFLENGTH)
							{
								nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - too many characters in packet - will crop data");
								inBufferLength = 0;
							}
						}
					}
				}
				catch(Exception e)
				{
					if(networkStream != null)
					{
						nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - client " + sClientIP + " some error occured: " + e.Message);
					}
				}
				// This runs after every pass, including a rejected client or a failed accept, so
				// Alarmus receives status 0 each time. The 100 ms pause stops tight looping.
				if(sClientIP.Length > 0)
				{
					nsASASServer.ASASServer.SysLog.SysLog(SocketServer.Description + " - client " + sClientIP + " was closed");
					sClientIP = "";
				}
				nsASASServer.TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
				//
				// Skicka disconnected to Alarmus
				AlarmusSendBufferLength = 0;
				nsASASServer.TCPHelper.Int32toStringPacket(ref AlarmusSendBuffer, ref AlarmusSendBufferLength, 0);
				nsASASServer.ASASServer.AlarmusConnection.SendToAlarmus(nsASASServer_Alarmus.TcpSocketClient.ALARMSOURCE_PACKET_TYPE_STATUS, AlarmusSendBuffer, AlarmusSendBufferLength, true);
				Thread.Sleep(100);
			}
			SocketServer.ThreadIsRunning = false;
		}
		public void ReceivedPacketNimbus(string sPacket)
		{
		}
		/// <summary>
		/// Reads the packet first as Header to get MsgType, compared case-insensitively, then again
		/// as the matching class. Any exception, including from a missing field, is caught below
		/// and logged together with the packet text.
		/// </summary>
		public void ReceivedPacketSimpleJSon(string sJSon)
		{
			ASAS_JSon_Simple_Messages.Header jsonMsgHeader;
			int iAlarmEvent, iDo;

			try
			{
				jsonMsgHeader = nsASASServer.ASASServer.JSonSerializer.Deserialize<ASAS_JSon_Simple_Messages.Header>(sJSon);
				if(jsonMsgHeader.MsgType == null)
				{
					nsASASServer.ASASServer.SysLog.SysLog("JSon header was bad: {0}", sJSon);
					return;
				}
				switch(jsonMsgHeader.MsgType.ToLower())
				{
					case "echotest":
						ASAS_JSon_Simple_Messages.EchoAck msgEchoAck = new ASAS_JSon_Simple_Messages.EchoAck();
						SendPacket(nsASASServer.ASASServer.JSonSerializer.Serialize(msgEchoAck));
						break;
					case "echoack":
						// Ends the wait that CyclicCleanup would otherwise turn into a disconnect.
						SocketServer.SocketServerThread.ClientAckEchoTimer = 0;
						break;
					case "alarmevent":
						iAlarmEvent = -1;
						iDo = (int)(nsASASServer.enumJSonDo.NoIDo);

						ASAS_JSon_Simple_Messages.AlarmEvent AlarmEventObject = nsASASServer.ASASServer.JSonSerializer.Deserialize<ASAS_JSon_Simple_Messages.AlarmEvent>(sJSon);
						// EventType maps to an enumAlarmStatusCommand value that is passed to
						// SendAlarmEvent. Delete instead removes the object named by Tag. An
						// unknown type sets iDo to -1, which skips both calls, and a missing
						// EventType throws into the catch.
						switch(AlarmEventObject.EventType.ToLower())
						{
							case "acknowledge":
								iAlarmEvent = (int)(nsASASServer.enumAlarmStatusCommand.Acknowledge);
								break;
							case "activate":
								iAlarmEvent = (int)(nsASASServer.enumAlarmStatusCommand.Activate);
								break;
							case "inactivate":
								iAlarmEvent = (int)(nsASASServer.enumAlarmStatusCommand.Inactivate);
								break;
							case "delete":
								iDo = (int)(nsASASServer.enumJSonDo.IDelete);
								break;
							case "disable":
								iAlarmEvent = (int)(nsASASServer.enumAlarmStatusCommand.Disable);
								break;
							case "enable":
								iAlarmEvent = (int)(nsASASServer.enumAlarmStatusCommand.Enable);
								break;
							default:
								nsASASServer.ASASServer.SysLog.SysLog("Invalid AlarmEvent EventType: {0} (packet: {1})", AlarmEventObject.EventType, sJSon);
								iDo = -1;
								break;
						}
						if(iDo == (int)(nsASASServer.enumJSonDo.NoIDo))
						{
							nsASASServer.ASASServer.AlarmusConnection.SendAlarmEvent(AlarmEventObject, iAlarmEvent);
						}
						if(iDo == (int)(nsASASServer.enumJSonDo.IDelete))
						{
							nsASASServer.ASASServer.AlarmusConnection.SendDeleteAlarmObject(AlarmEventObject.Tag);
						}
						break;
					case "alarmobject":
						int iAlarmObject = -1;

						ASAS_JSon_Simple_Messages.AlarmObject AlarmObjectObject = nsASASServer.ASASServer.JSonSerializer.Deserialize<ASAS_JSon_Simple_Messages.AlarmObject>(sJSon);
						// Each known Status maps to an enumJSonAlarmObjectState for
						// SendAlarmObject. Removed and unknown values leave -1, so nothing is
						// forwarded.
						switch(AlarmObjectObject.Status.ToLower())
						{
							case "normal":
								iAlarmObject = (int)(nsASASServer.enumJSonAlarmObjectState.Normal);
								break;
							case "activeunacked":
								iAlarmObject = (int)(nsASASServer.enumJSonAlarmObjectState.ActiveUnacked);
								break;
							case "activeacked":
								iAlarmObject = (int)(nsASASServer.enumJSonAlarmObjectState.ActiveAcked);
								break;
							case "inactiveunacked":
								iAlarmObject = (int)(nsASASServer.enumJSonAlarmObjectState.InactiveUnacked);
								break;
							case "disabled":
								iAlarmObject = (int)(nsASASServer.enumJSonAlarmObjectState.Disabled);
								break;
							case "removed":
								break;
							default:
								nsASASServer.ASASServer.SysLog.SysLog("Invalid AlarmObject Status: {0} (packet: {1})", AlarmObjectObject.Status, sJSon);
								break;
						}
						if(iAlarmObject != -1)
						{
							nsASASServer.ASASServer.AlarmusConnection.SendAlarmObject(AlarmObjectObject, iAlarmObject);
						}
						break;
					case "servercommandandresponse":
						ASAS_JSon_Simple_Messages.ServerCommandAndResponse ScarObject = nsASASServer.ASASServer.JSonSerializer.Deserialize<ASAS_JSon_Simple_Messages.ServerCommandAndResponse>(sJSon);
						if(ScarObject.Command != null)
						{
							// These commands mark the start and end of an alarm object list for
							// Alarmus. Unknown commands and responses are ignored.
							switch(ScarObject.Command.ToLower())
							{
								case "prepareforfirstalarmobject":
									nsASASServer.ASASServer.AlarmusConnection.SendAlarmobjectsBegin();
									break;
								case "lastalarmobjecthasbeensent":
									nsASASServer.ASASServer.AlarmusConnection.SendAlarmObjectsEnd();
									break;
							}
						}
						if(ScarObject.Response != null)
						{
							switch(ScarObject.Response.ToLower())
							{
								case "notsupported":
									break;
							}
						}
						break;
					default:
						nsASASServer.ASASServer.SysLog.SysLog("JSon messagetype was unknown: {0}", jsonMsgHeader.MsgType);
						break;
				}
			}
			catch(Exception e)
			{
				nsASASServer.ASASServer.SysLog.SysLog("JSon header was bad: {0}, err: {1}", sJSon, e.ToString());
			}
		}
	}
}
