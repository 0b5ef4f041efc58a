/*
 * Maintains one outgoing TCP connection to an Alarmus server and translates alarm data between it
 * and the local alarm source. RunThread loops through connecting, sending a welcome packet and
 * rebuilding incoming framed packets from a fixed buffer. Until a welcome request with an
 * acceptable protocol version arrives, only keep-alive and that request are handled; after that,
 * ReceivedPacket turns user commands into JSON alarm commands for the local client connection. The
 * Send methods build packet bodies with TCPHelper and send them through SendPacket or
 * ASASServer.AlarmusConnection.SendToAlarmus, and SendPacket drops packets without the force flag
 * until ConnectionsIsNegotiated is set. Priority and area values are mapped through the ini file's
 * Category and Area sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


using System.Net.Sockets;
using System.Threading;

using System.Diagnostics;
using System.Web.Script.Serialization;
using ASAS_JSon_Simple_Messages;
using nsASASServer;

namespace nsASASServer_Alarmus
{
    /// <summary>
    /// Owned by a TcpSocketClient whose settings (address, port, reconnect interval,
    /// ThreadShouldRun) drive RunThread; the public stream, client and negotiation fields are
    /// shared between RunThread and the callers of the Send methods.
    /// </summary>
    class TcpSocketClientThread
    {
        /// <summary>
        /// Size of the receive buffer and of each outgoing body buffer allocated by the Send
        /// methods and by the welcome handshake.
        /// </summary>
        private const int MAXPACKETSIZE = 20480;
        /// <summary>
        /// Sent as both version values in the welcome packet, and the only version the negotiation
        /// in RunThread accepts: a server whose maximum is below it is disconnected.
        /// </summary>
        private const int ALARMUSSERVERPROTOCOLVERSION = 12290;
        /// <summary>
        /// Prefix that marks a commented-out key in the ini [Area] section; TranslateArea skips
        /// such keys.
        /// </summary>
        private const string CMT = ";";

        /// <summary>
        /// Packet type codes carried in the second Int32 of every 8-byte header. RunThread handles
        /// keep-alive and welcome request before negotiation, ReceivedPacket handles modify-config
        /// and the six alarm-event command types after it, and the Send methods emit welcome,
        /// confirm request, alarm object clear/add/apply/delete and alarm event add.
        /// </summary>
        private const int PACKETTYPE_KEEPALIVE = 0x6000;
        private const int PACKETTYPE_WELCOMEREQUEST = 0x6100;
        private const int PACKETTYPE_MODIFYCONFIGREQUEST = 0x6101;
        private const int PACKETTYPE_ALARMEVENT_UENABLE = 0x6110;
        private const int PACKETTYPE_ALARMEVENT_UDISABLE = 0x6111;
        private const int PACKETTYPE_ALARMEVENT_USACK = 0x6112;
        private const int PACKETTYPE_ALARMEVENT_UACTIVATE = 0x6113;
        private const int PACKETTYPE_ALARMEVENT_UINACTIVE = 0x6114;
        private const int PACKETTYPE_ALARMEVENT_REMOVE = 0x6115;
        private const int PACKETTYPE_WELCOME = 0x7100;
        private const int PACKETTYPE_ALARMOBJECT_CLEAR = 0x7200;
        private const int PACKETTYPE_ALARMOBJECT_ADD = 0x7210;
        private const int PACKETTYPE_ALARMOBJECT_APPLY = 0x7220;
        private const int PACKETTYPE_ALARMOBJECT_DELETE = 0x7230;
        private const int PACKETTYPE_ALARMEVENT_ADD = 0x7280;
        private const int PACKETTYPE_CONFIRMREQUEST = 0x7300;

        /// <summary>
        /// Event type values written as the first field of an alarm event packet; SendAlarmEvent
        /// also uses them to choose which timestamp and user-name slots get filled.
        /// </summary>
        private const int EVENTTYPE_ACTIVE = 0;
        private const int EVENTTYPE_INACTIVE = 1;
        private const int EVENTTYPE_ACK = 2;
        private const int EVENTTYPE_DISABLED = 3;
        private const int EVENTTYPE_ENABLED = 4;

        public TcpSocketClient SocketClient;

        /// <summary>
        /// Holds received bytes not yet parsed; inBufferLength counts the valid bytes at the front,
        /// and handled packets are shifted out so the next header always starts at index 0.
        /// </summary>
        private byte[] inBuffer = new byte[MAXPACKETSIZE];
        private int inBufferLength;
        /// <summary>
        /// Both timers are zeroed when a connection is made, and TimeoutTimer again on every
        /// successful read; nothing in this class increments them.
        /// </summary>
        public int TimeoutTimer = 0;
        public int KeepAliveTimer = 0;
        /// <summary>
        /// Address:port text of the server, built at the start of RunThread and used in log lines.
        /// </summary>
        public string sClientIP;
        
        /// <summary>
        /// Set to IBM437 on each connection if the platform provides that code page, otherwise it
        /// keeps its previous value; it is not read in this class.
        /// </summary>
        public System.Text.Encoding encoding;
        /// <summary>
        /// Both are replaced on every connection attempt and passed by ref to the close helpers;
        /// SendPacket checks networkStream for null under its lock before writing.
        /// </summary>
        public System.Net.Sockets.TcpClient tcpClient;
        public System.Net.Sockets.NetworkStream networkStream;

        /// <summary>
        /// The lower of our version and the server's maximum from the last accepted welcome
        /// request; starts at our own version.
        /// </summary>
        public int AlarmusServerProtocolAgreedVersion = ALARMUSSERVERPROTOCOLVERSION;
        /// <summary>
        /// Cleared at each connection attempt and set only after an accepted welcome request. While
        /// false, SendPacket drops packets not sent with the force flag, and RunThread handles
        /// incoming packets itself instead of passing them to ReceivedPacket.
        /// </summary>
        public bool ConnectionsIsNegotiated = false;

        /// <summary>
        /// Only stores the owner; the socket, stream and buffer state are set up later by
        /// RunThread.
        /// </summary>
        public TcpSocketClientThread(TcpSocketClient tssSocketClient)
        {
            SocketClient = tssSocketClient;
        }

        //
        // We send some packet
        //
        public Boolean SendPacket(int iPacketType, byte[] pPacket, int iPacketLength, Boolean bSendEvenIfWehaveNotNegotiatedConnection)
        {
            // Writes one framed packet: an 8-byte header of body length then type, each a
            // BitConverter Int32 in machine byte order, followed by iPacketLength bytes of
            // pPacket. Returns false without writing when the connection is not negotiated and the
            // force flag is off, when there is no stream, or when a write throws; in the last case
            // the stream and socket are closed. Example: an alarm-event add with a 12-byte body
            // goes out as 20 bytes.
            Boolean retval = false;

            if ((ConnectionsIsNegotiated == false) && (bSendEvenIfWehaveNotNegotiatedConnection == false))
                return (retval);

            //
            // Lock while we writing to the network stream
            //
            lock (this)
            {
                // The lock on this keeps the header and body of one packet from interleaving with
                // another caller's packet; no write is tried when there is no stream.
                if (networkStream != null)
                {
                    byte[] outBuffer = null;

                    try
                    {
                        // The length field counts only the body, not these 8 header bytes, which
                        // is also how RunThread reads incoming headers.
                        outBuffer = new byte[8];
                        BitConverter.GetBytes(iPacketLength).CopyTo(outBuffer, 0);
                        BitConverter.GetBytes(iPacketType).CopyTo(outBuffer, 4);
                        networkStream.Write(outBuffer, 0, outBuffer.GetLength(0));

                        // Keep-alive packets are left out of the debug log; every other type is
                        // logged with its hex code and body length.
                        if (iPacketType != PACKETTYPE_KEEPALIVE)
                        {
                            ASASServer.SysLog.Debug(SysLogAndDebug.Direction_ASASServer2AlarmusServer, SocketClient.Description, sClientIP, null, 0, 0, 
                                "PacketType: " + string.Format("0x{0:x4}", iPacketType) + " (" + iPacketLength + " bytes)");
                        }

                        // A null body or a zero length sends a header-only packet, as
                        // SendAlarmObjectsEnd does.
                        if ((pPacket != null) && (iPacketLength > 0))
                        {
                            networkStream.Write(pPacket, 0, iPacketLength);
                        }
                        retval = true;
                    }
                    catch (Exception Ex)
                    {
                        // An error occurred, close streams and socket
                        TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                        ASASServer.SysLog.SysLog(SocketClient.Description + " - could not send data: " + Ex.Message);
                    }
                }
            }
            return (retval);
        }

        /// <summary>
        /// Body is a UInt32 zero followed by the tag string, sent as an alarm-object delete through
        /// SendToAlarmus with false as the last argument.
        /// </summary>
        public Boolean SendDeleteAlarmObject(string sTag)
        {
            Boolean retval;

            // Prepare packet
            Byte[] outPacket = new Byte[MAXPACKETSIZE];
            int outPacketLength = 0;

            // Add my content
            TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, sTag);

            // Send it off ...
            retval = ASASServer.AlarmusConnection.SendToAlarmus(PACKETTYPE_ALARMOBJECT_DELETE, outPacket, outPacketLength, false);

            return (retval);
        }

        /// <summary>
        /// Sends an alarm-object clear packet whose body is two Int32 zeros; its counterpart
        /// SendAlarmObjectsEnd sends an apply packet with no body.
        /// </summary>
        public Boolean SendAlarmobjectsBegin()
        {
            Boolean retval;
            // Prepare packet
            Byte[] outPacket = new Byte[MAXPACKETSIZE];
            int outPacketLength = 0;

            TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, 0);
            TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, 0);

            retval = ASASServer.AlarmusConnection.SendToAlarmus(PACKETTYPE_ALARMOBJECT_CLEAR, outPacket, outPacketLength, false);
            return (retval);
        }

        /// <summary>
        /// Sends an alarm-object apply packet with a null body and length zero, passing false as
        /// the last argument.
        /// </summary>
        public Boolean SendAlarmObjectsEnd()
        {
            Boolean bRetVal;

            bRetVal = ASASServer.AlarmusConnection.SendToAlarmus(PACKETTYPE_ALARMOBJECT_APPLY, null, 0, false);

            return (bRetVal);
        }

        /// <summary>
        /// Builds a fixed-order alarm event add packet: event type, a zero, tag, an empty slot,
        /// name, description, area, translated priority, four empty slots, then time slots,
        /// thirteen empty slots and three user-name slots. Returns false if the priority does not
        /// translate to a non-negative value or if the send fails; on success the event is also
        /// recorded through SysLog.AddAlarmEvent.
        /// </summary>
        public Boolean SendAlarmEvent(ASAS_JSon_Simple_Messages.AlarmEvent alarmEvent, int iEventType)
        {
            // Translate Priority, if it's not good, we cannot throw!
            int iPriority = TranslatePriority(alarmEvent.Priority);
            string sArea = TranslateArea(alarmEvent.Tag);

            // A negative result means the priority was missing, negative or mapped to a negative
            // value; the event is logged and not sent.
            if (iPriority < 0)
            {
                ASASServer.SysLog.SysLog("Priority '{0}' was not valid, alarm event was thrown ({1})", alarmEvent.Priority, alarmEvent.Tag);
                return (false);
            }

            // Prepare packet
            Byte[] outPacket = new Byte[MAXPACKETSIZE];
            int outPacketLength = 0;

            // Add my content
            TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, iEventType);
            TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmEvent.Tag);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmEvent.Name);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmEvent.Description);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, sArea);
            TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, iPriority);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");

            // Exactly one of the three time slots (active, inactive, acknowledged) carries the
            // event timestamp, converted to a UInt32 by GetCstyleTimeFormat and chosen by
            // iEventType; the other slots get an empty string, and each slot is followed by a
            // UInt32 zero. Example: an inactive event writes empty, 0, time, 0, empty, 0. Disabled
            // and enabled events fill none of the three.
            if (iEventType == EVENTTYPE_ACTIVE)
            {
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(ISO8601.UnpackISO8601UTCTimeStamp(ref alarmEvent.TimeStamp)));
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            }

            TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);

            if (iEventType == EVENTTYPE_INACTIVE)
            {
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(ISO8601.UnpackISO8601UTCTimeStamp(ref alarmEvent.TimeStamp)));
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            }

            TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);

            if (iEventType == EVENTTYPE_ACK)
            {
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(ISO8601.UnpackISO8601UTCTimeStamp(ref alarmEvent.TimeStamp)));
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            }

            TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
            // Thirteen empty string placeholders come before the user-name slots; the receiver
            // reads fields by position, so their count fixes where the user names land.
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");

            // The user name goes into the acknowledged, disabled or enabled slot that matches
            // iEventType; active and inactive events send all three empty.
            if (iEventType == EVENTTYPE_ACK)
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmEvent.UserName);
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            }

            if (iEventType == EVENTTYPE_DISABLED)
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmEvent.UserName);
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            }

            if (iEventType == EVENTTYPE_ENABLED)
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmEvent.UserName);
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, "");
            }

            // Passes true as the last argument, unlike the alarm-object begin, end and delete
            // helpers. The local event record uses the untranslated priority and the event's own
            // timestamp.
            if (ASASServer.AlarmusConnection.SendToAlarmus(PACKETTYPE_ALARMEVENT_ADD, outPacket, outPacketLength, true))
            {
                ASASServer.SysLog.SysLog("Sent alarm to Alarmus ({0})", alarmEvent.Tag);

                ASASServer.SysLog.AddAlarmEvent(iEventType, alarmEvent.Tag, alarmEvent.Name, alarmEvent.Description, alarmEvent.Priority, ISO8601.UnpackISO8601UTCTimeStamp(ref alarmEvent.TimeStamp), alarmEvent.UserName);

                return (true);
            }
            else
            {
                // Something went wrong ...
                ASASServer.SysLog.SysLog("Failed to send to Alarmus ({0})", alarmEvent.Tag);
                return (false);
            }
        }

        /// <summary>
        /// Builds an alarm object add packet for one alarm's current state: null slot, zero, tag,
        /// iStatus, name, description, area, translated priority and four nulls, then time pairs
        /// for inactive, active, acknowledged and disabled, a single disabled-expire time, ten
        /// nulls and the last acked, disabled and enabled user names. Unlike SendAlarmEvent, unused
        /// slots are written as null strings rather than empty ones. Returns false for a priority
        /// that does not translate or for a failed send.
        /// </summary>
        public Boolean SendAlarmObject(ASAS_JSon_Simple_Messages.AlarmObject alarmObject, int iStatus)
        {
            // Translate Priority, if it's not good, we cannot throw!
            int iPriority = TranslatePriority(alarmObject.Priority);
            string sArea = TranslateArea(alarmObject.Tag);

            if (iPriority < 0)
            {
                ASASServer.SysLog.SysLog("Priority '{0}' was not valid, alarm object was thrown ({1})", alarmObject.Priority, alarmObject.Tag);
                return (false);
            }

            // Prepare packet
            Byte[] outPacket = new Byte[MAXPACKETSIZE];
            int outPacketLength = 0;

            // Add my content
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmObject.Tag);
            TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, iStatus);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmObject.Name);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmObject.Description);
            
            // An empty area (no [Area] key matched the tag) is sent as null, like the other unused
            // slots.
            if (sArea == "")
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, sArea);
            }

            TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, iPriority);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);

            // While in the alarm source semantics there is no such thing as "Inactivate Time" for these states,
            // we clear it, since it would otherwise show wrongly in Alarmus
            if ((iStatus == TcpSocketClient.ALARM_STATUS_ACTIVE_UNACKED) || (iStatus == TcpSocketClient.ALARM_STATUS_ACTIVE_ACKED))
            {
                // Each time is a pair, the seconds from GetCstyleTimeFormat as UInt32 and then the
                // millisecond part as Int32; here both are zero. Example: for an active acked
                // alarm, any InactiveTimeStamp in the object is ignored.
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
            }
            else
            {
                // Outside the two active states the stored inactive time is sent if present; a
                // missing one becomes two null slots rather than two zeros.
                if (alarmObject.InactiveTimeStamp != null)
                {
                    DateTime dtInactiveTime = ISO8601.UnpackISO8601UTCTimeStamp(ref alarmObject.InactiveTimeStamp);
                    TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(dtInactiveTime));
                    TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, dtInactiveTime.Millisecond);
                }
                else
                {
                    TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
                    TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
                }
            }

            // The active time is sent whenever present, whatever the status.
            if (alarmObject.ActiveTimeStamp != null)
            {
                DateTime dtActiveTime = ISO8601.UnpackISO8601UTCTimeStamp(ref alarmObject.ActiveTimeStamp);
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(dtActiveTime));
                TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, dtActiveTime.Millisecond);
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            }

            // Active unacked and inactive unacked zero the acked time in the same way.
            if ((iStatus == TcpSocketClient.ALARM_STATUS_ACTIVE_UNACKED) || (iStatus == TcpSocketClient.ALARM_STATUS_INACTIVE_UNACKED))
            {
                // Example: an inactive unacked alarm that has an AckedTimeStamp still sends 0, 0
                // here; only the acked states send the stored time, or two nulls if there is none.
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, 0);
            }
            else
            {
                if (alarmObject.AckedTimeStamp != null)
                {
                    DateTime dtAckedTime = ISO8601.UnpackISO8601UTCTimeStamp(ref alarmObject.AckedTimeStamp);
                    TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(dtAckedTime));
                    TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, dtAckedTime.Millisecond);
                }
                else
                {
                    TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
                    TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
                }
            }

            if (alarmObject.DisabledTimeStamp != null)
            {
                DateTime dtDisabledTime = ISO8601.UnpackISO8601UTCTimeStamp(ref alarmObject.DisabledTimeStamp);
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(dtDisabledTime));
                TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, dtDisabledTime.Millisecond);
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            }

            // The disabled expiry has only a seconds field and no millisecond field, so it takes
            // one slot whether present or not.
            if (alarmObject.DisabledExpireTime != null)
            {
                DateTime dtDisabledExpireTime = ISO8601.UnpackISO8601UTCTimeStamp(ref alarmObject.DisabledExpireTime);
                TCPHelper.UInt32toStringPacket(ref outPacket, ref outPacketLength, TCPHelper.GetCstyleTimeFormat(dtDisabledExpireTime));
            }
            else
            {
                TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            }

            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, null);
            // The three user names are written as stored, in acked, disabled, enabled order, as
            // the last fields of the packet.
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmObject.LastAckedByUserName);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmObject.LastDisabledByUserName);
            TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, alarmObject.LastEnabledByUserName);

            // Sent with true as the last argument, as in SendAlarmEvent.
            if (ASASServer.AlarmusConnection.SendToAlarmus(PACKETTYPE_ALARMOBJECT_ADD, outPacket, outPacketLength, true))
            {
                ASASServer.SysLog.SysLog("Sent alarm object to Alarmus ({0})", alarmObject.Tag);
                return (true);
            }
            else
            {
                // Something went wrong ...
                ASASServer.SysLog.SysLog("Failed to send to Alarmus ({0})", alarmObject.Tag);
                return (false);
            }
        }

        /// <summary>
        /// Returns the trimmed [Area] value of the first key, in the order GetKeys lists them, that
        /// is either '*' or a case-insensitive prefix of the tag. Keys starting with CMT and empty
        /// keys are skipped, and no match gives an empty string. Because '*' ends the search, keys
        /// listed after it are never tried. Example: with keys 'PLC1' then '*', tag 'plc1.pump'
        /// gets the PLC1 value and tag 'X' gets the '*' value.
        /// </summary>
        public string TranslateArea(string sTag)
        {
            string sArea = "";
            // The key list is read from the ini file on every call.
            List<string> pAreaKeys = PrivateProfile.GetKeys(PrivateProfile.IniFileFullname(), "Area");

            // Loop through all [Area] keys looking for a match:
            foreach (string key in pAreaKeys)
            {
                // Were not interested in lines starting with ';' (and totally empty keys (should not happen))
                if ((!key.StartsWith(CMT)) && (key.Length > 0))
                {
                    // * will match anything (should be last key shown in the Ini file after every other key-match has been tried):
                    if (key == "*")
                    {
                        sArea = PrivateProfile.GetIniFileString("Area", key, "").Trim();
                        break;
                    }

                    // Does the tag start with the key?
                    if (sTag.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        sArea = PrivateProfile.GetIniFileString("Area", key, "").Trim();
                        break;
                    }
                }
            }
            return (sArea);
        }

        /// <summary>
        /// Maps an incoming priority through the ini [Category] section, keyed by the priority's
        /// decimal text, with the priority itself passed as the default. A null or negative input,
        /// or a negative mapped value, gives -1, which both Send methods treat as invalid. Example:
        /// 3 with an entry '3=7' gives 7, 3 with no entry gives 3, and -2 gives -1 without a
        /// lookup.
        /// </summary>
        public int TranslatePriority(int? iOriginalPriority)
        {
            int iPriority = -1;

            if (iOriginalPriority != null)
            {
                iPriority = (int)iOriginalPriority;

                if (iPriority >= 0)
                {
                    // Translate the priority
                    iPriority = PrivateProfile.GetIniFileInt("Category", iPriority.ToString(), iPriority);
                }
            }

            // If something went wrong, set it to a value that indicates that something is wrong
            if (iPriority < 0)
            {
                iPriority = -1;
            }

            return (iPriority);
        }

        /// <summary>
        /// Runs until ThreadShouldRun is cleared. Each pass connects, sends a welcome, reads and
        /// parses packets until the connection ends, then closes it, shuts down the local client
        /// connection and waits ReconnectInterval before the next try. An exception from connecting
        /// or reading ends only the current pass. On exit it closes the connection and clears
        /// ThreadIsRunning under a lock on SocketClient.
        /// </summary>
        public void RunThread()
        {
            sClientIP = SocketClient.ServerAddress.ToString() + ":" + SocketClient.ServerPort.ToString();

            while (SocketClient.ThreadShouldRun == true)
            {
                try
                {
                    // Reset for each attempt: a new connection has to negotiate again, and bytes
                    // left over from the previous connection are dropped.
                    ConnectionsIsNegotiated = false;
                    inBufferLength = 0;

                    // Create a TCP/IP  socket.
                    tcpClient = new TcpClient();

                    // Connect the socket to the remote endpoint.
                    tcpClient.Connect(SocketClient.ServerAddress, SocketClient.ServerPort);

                    TimeoutTimer = 0;
                    KeepAliveTimer = 0;

                    networkStream = tcpClient.GetStream();

                    if (networkStream != null)
                    {
                        // Get the IBM437 encoding, if available:
                        try
                        {
                            // A failure here is swallowed, so a missing code page does not stop
                            // the connection.
                            encoding = Encoding.GetEncoding("IBM437");
                        }
                        catch
                        {}

                        //
                        // First packet sent to Alarmus, tel who we are and check what version we are using ...
                        //
                        Byte[] outPacket = new Byte[MAXPACKETSIZE];
                        int outPacketLength = 0;

                        // Welcome body: our protocol version twice, then the alarm source name. It
                        // is sent with the force flag because ConnectionsIsNegotiated is still
                        // false at this point.
                        TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, ALARMUSSERVERPROTOCOLVERSION);
                        TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, ALARMUSSERVERPROTOCOLVERSION);
                        TCPHelper.StringtoStringPacket(ref outPacket, ref outPacketLength, SocketClient.AlarmSourceName);

                        SendPacket(PACKETTYPE_WELCOME, outPacket, outPacketLength, true);

                        ASASServer.SysLog.SysLog("Connected to Alarmus Server {0}", sClientIP);

                        //
                        // Get data from the external host:
                        //
                        int iPacketLength;

                        // Inner loop, one read per pass; it ends when the server closes (read
                        // returns 0 or less), when a read throws, or when ThreadShouldRun is
                        // cleared, after which the outer loop closes the connection and either
                        // reconnects or exits.
                        while (SocketClient.ThreadShouldRun == true)
                        {
                            int iBytesRead = 0;

                            try
                            {
                                // Reads into the free tail of inBuffer, so a partial packet left
                                // by earlier reads stays in front of the new bytes.
                                iBytesRead = networkStream.Read(inBuffer, inBufferLength, MAXPACKETSIZE - inBufferLength);
                                if (iBytesRead <= 0)
                                {
                                    ASASServer.SysLog.SysLog("Alarmus Server {0} forced a disconnect", sClientIP);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                ASASServer.SysLog.SysLog("Alarmus Server {0} connection has failed, error: {1}", sClientIP, ex.Message);
                                break;
                            }

                            // Any received data, keep-alives included, resets TimeoutTimer.
                            TimeoutTimer = 0;
                            inBufferLength += iBytesRead;

                            // Do we have answer to anything yet? Packet length must be at least 8 bytes (says only the header exists)
                            while (inBufferLength >= 8)
                            {
                                // Yup, so find out how long it's suppose to be (excluding the 8 bytes of the header):
                                iPacketLength = BitConverter.ToInt32(inBuffer, 0);
                                // Header layout: body length at offset 0 and type at offset 4,
                                // both BitConverter Int32, the same as SendPacket writes. This
                                // loop handles every complete packet in the buffer before the next
                                // read.
                                int iPackettype = BitConverter.ToInt32(inBuffer, 4);

                                // Check so that the packet is not larger than whe can handle 
                                if (iPacketLength >= 20476)
                                {
                                    // A reported body of 20476 bytes or more closes the stream and
                                    // socket and stops parsing for this read.
                                    ASASServer.SysLog.SysLog(SocketClient.Description + "Packet size was reported to " + 
                                        iPacketLength.ToString() + " bytes, but could be no more than " + 20476.ToString() + " bytes!");
                                    TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                                    break;
                                }

                                // Is the packet that we have fetched complete, or do we have to wait for the rest?
                                if ((iPacketLength + 8) > inBufferLength)
                                {
                                    // Incomplete packet: the bytes are kept until more arrive.
                                    // Example: with 30 bytes buffered and a length field of 40, 48
                                    // bytes are needed, so parsing waits.
                                    break;
                                }

                                // Remove header from incoming data
                                inBufferLength -= 8;

                                // Copy back the remaining data to the front of the buffer ...
                                if (inBufferLength > 0)
                                {
                                    // The header is shifted out first so the body starts at index
                                    // 0, where both ReceivedPacket and the handshake code below
                                    // read it; the body is shifted out after it is handled.
                                    Buffer.BlockCopy(inBuffer, 8, inBuffer, 0, inBufferLength);
                                }

                                // Before negotiation the handshake is handled here; afterwards
                                // every packet, keep-alives included, goes to ReceivedPacket.
                                if (ConnectionsIsNegotiated == true)
                                {
                                    ReceivedPacket(iPackettype, ref inBuffer, iPacketLength);
                                }
                                else
                                {
                                    int iPacketCursor = 0;
                                    // The outPacket buffer allocated for the welcome is reused for
                                    // the confirm reply.
                                    outPacketLength = 0;

                                    switch (iPackettype)
                                    {
                                        // Keep-alives are accepted but do nothing during the
                                        // handshake.
                                        case PACKETTYPE_KEEPALIVE:
                                            break;

                                        case PACKETTYPE_WELCOMEREQUEST:
                                            {
                                                int iWelcomeId;
                                                int iProtocolVersionMin;
                                                int iProtocolVersionMax;
                                                string sServerName;

                                                // Welcome request body, in order: minimum version,
                                                // maximum version, welcome id, then a server text
                                                // that is logged if the server refuses us.
                                                TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out iProtocolVersionMin);
                                                TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out iProtocolVersionMax);
                                                TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out iWelcomeId);
                                                TCPHelper.PacketStringToString(ref inBuffer, ref iPacketCursor, iPacketLength, out sServerName);

                                                // Accepted?
                                                if (iWelcomeId != 0)
                                                {
                                                    // Server version is higher than ours, so we use our protocol version
                                                    if (iProtocolVersionMax > ALARMUSSERVERPROTOCOLVERSION)
                                                    {
                                                        // The agreed version is the smaller of ours and the
                                                        // server's maximum. Example: a server maximum of
                                                        // 12291 gives 12290 and a confirm; a maximum of
                                                        // 12289 gives 12289, which is below ours, so the
                                                        // connection is closed.
                                                        AlarmusServerProtocolAgreedVersion = ALARMUSSERVERPROTOCOLVERSION;
                                                    }
                                                    // server version is lower than ours, so we use that one
                                                    else
                                                    {
                                                        AlarmusServerProtocolAgreedVersion = iProtocolVersionMax;
                                                    }

                                                    // This version of the Alarmus ASAS Server only supports version 12290 ...
                                                    if (AlarmusServerProtocolAgreedVersion < ALARMUSSERVERPROTOCOLVERSION)
                                                    {
                                                        ASASServer.SysLog.SysLog("Alarmus Server {0} has wrong protocol version {1}..{2}, we support only {3}..{4}",
                                                            sClientIP, iProtocolVersionMin, iProtocolVersionMax, ALARMUSSERVERPROTOCOLVERSION, ALARMUSSERVERPROTOCOLVERSION);
                                                        // ConnectionsIsNegotiated stays false, so no packet
                                                        // without the force flag can be sent on this
                                                        // attempt.
                                                        TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                                                        ConnectionsIsNegotiated = false;
                                                    }
                                                    else
                                                    {
                                                        // The confirm body is a single Int32 zero, sent with
                                                        // the force flag; only after it is the connection
                                                        // marked negotiated, so later Send calls go through.
                                                        outPacketLength = 0;
                                                        TCPHelper.Int32toStringPacket(ref outPacket, ref outPacketLength, 0);

                                                        // Send it!
                                                        SendPacket(PACKETTYPE_CONFIRMREQUEST, outPacket, outPacketLength, true);
                                                        ConnectionsIsNegotiated = true;
                                                    }
                                                }
                                                else
                                                {
                                                    // A zero welcome id means the server refused us; its
                                                    // text field is logged as the reason and the
                                                    // connection is closed, to be tried again after
                                                    // ReconnectInterval.
                                                    ASASServer.SysLog.SysLog("Alarmus Server {0} did not accept us, check Alarmus logs to determine what problem there is (Message: {1}). We will try to reconnect cyclically using a {2} msec interval.", 
                                                        sClientIP, sServerName, SocketClient.ReconnectInterval);
                                                    TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                                                    ConnectionsIsNegotiated = false;
                                                }
                                            }
                                            break;

                                        default:
                                            // Any other packet type before the handshake is done
                                            // closes the connection.
                                            ASASServer.SysLog.SysLog("Alarmus Server {0} failed to send Welcome packet", sClientIP);
                                            TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                                            break;
                                    }
                                }

                                // Copy back the remaining data to the front of the buffer ...
                                inBufferLength -= iPacketLength;
                                // Drops the handled body. Example: an 8-byte header and a 20-byte
                                // body with 50 bytes buffered leave 42 bytes after the header
                                // shift and 22 after this one, moved to the front for the next
                                // header.
                                if (inBufferLength > 0)
                                {
                                    Buffer.BlockCopy(inBuffer, iPacketLength, inBuffer, 0, inBufferLength);
                                }

                            }

                            // A full buffer with no complete packet taken out of it cannot receive
                            // any more data, so the connection is closed.
                            if (inBufferLength == MAXPACKETSIZE)
                            {
                                ASASServer.SysLog.SysLog(SocketClient.Description + " - too many characters in one packet!");
                                TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
                            }
                        } // End of (isRunning):
                    } // End of (NetworkStream != null)
                    
                }
                catch (Exception ex)
                {
                    // Connect failures and other exceptions in this pass end up here, and the
                    // reconnect steps below run.
                    ASASServer.SysLog.SysLog("Alarmus Server {0} connection has failed, error: {1}", sClientIP, ex.Message);
                }

                // If we are here, the connection is lost, close all and go back to reconnecting
                SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);

                try
                {
                    // Losing the Alarmus connection also stops the local client connection that a
                    // modify-config request starts; a later request can create it again.
                    // Exceptions during shutdown are ignored.
                    if (ASASServer.ClientConnection != null)
                    {
                        ASASServer.ClientConnection.Shutdown();
                        ASASServer.ClientConnection = null;
                    }
                }
                catch { }

                // Wait reconnect timeout ...
                for (int j = 0; j < SocketClient.ReconnectInterval; j += 100)
                {
                    // Waits in 100 ms steps so that a stop request is seen within one step.
                    // Example: a ReconnectInterval of 250 gives steps at 0, 100 and 200, so 300 ms
                    // in total.
                    if (SocketClient.ThreadShouldRun == false)
                        break;
                    Thread.Sleep(100);
                }
            }   // End of (isRunning):

            // Last close before the thread reports that it has stopped.
            SocketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);

            // ThreadIsRunning is cleared under a lock on SocketClient as the thread's final step.
            lock (SocketClient)
            {
                SocketClient.ThreadIsRunning = false;
            }
        }

        /// <summary>
        /// Sends a text message to the local client connection; returns false when there is none or
        /// when sending throws, since the exception is swallowed.
        /// </summary>
        public bool SendToClient(string sSendString)
        {
            bool bRetVal = false;

            try
            {
                if (ASASServer.ClientConnection != null)
                {
                    bRetVal = ASASServer.ClientConnection.SendToClient(sSendString);
                }
            }
            catch
            {
            }

            return (bRetVal);
        }

    
        /// <summary>
        /// Handles one packet after negotiation, with the body at index 0 of inBuffer and
        /// iPacketLength bytes long. Modify-config requests start or stop the local client
        /// connection, and the six alarm-event command types become JSON alarm commands for the
        /// client; keep-alives and any other types get no handling.
        /// </summary>
        public void ReceivedPacket(int iPacketType, ref byte[] inBuffer, int iPacketLength)
        {
            int iPacketCursor = 0;
            bool bSuccesToSend = false;
            uint uiAlarmusTimeStamp = 0;

            // Keep-alives are left out of the debug log here too, as in SendPacket.
            if (iPacketType != PACKETTYPE_KEEPALIVE)
            {
                ASASServer.SysLog.Debug(SysLogAndDebug.Direction_AlarmusServer2ASASServer, SocketClient.Description, sClientIP, null, 0, 0,
                    "PacketType: " + string.Format("0x{0:x4}", iPacketType) + " (" + iPacketLength + " bytes)");
            }

            switch (iPacketType)
            {
                case PACKETTYPE_MODIFYCONFIGREQUEST:
                    {
                        int iModify;

                        // A non-zero value creates the client server from ASASServer's port and
                        // timeout settings if none is running; zero shuts down and clears an
                        // existing one. A repeated request with the same value does nothing.
                        TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out iModify);

                        if (iModify != 0)
                        {
                            if (ASASServer.ClientConnection == null)
                            {
                                ASASServer.ClientConnection = new nsASASServer_Client.TcpSocketServer("Client", ASASServer.iClientServerPort, ASASServer.iClientAckEchoTimeout, ASASServer.iClientEchoTestInterval);
                                ASASServer.SysLog.SysLog("{0} - Started Alarm Source", SocketClient.Description);
                            }
                        }
                        else
                        {
                            if (ASASServer.ClientConnection != null)
                            {
                                ASASServer.ClientConnection.Shutdown();
                                ASASServer.ClientConnection = null;
                                ASASServer.SysLog.SysLog("{0} - Stopped Alarm Source", SocketClient.Description);
                            }
                        }
                    }
                    break;

                case PACKETTYPE_ALARMEVENT_REMOVE:
                case PACKETTYPE_ALARMEVENT_UACTIVATE:
                case PACKETTYPE_ALARMEVENT_UDISABLE:
                case PACKETTYPE_ALARMEVENT_UENABLE:
                case PACKETTYPE_ALARMEVENT_UINACTIVE:
                case PACKETTYPE_ALARMEVENT_USACK:
                    {
                        int iGenerated;
                        string sTag;
                        string sUserName;
                        string sWS;

                        // Fields shared by all six command types: Alarmus timestamp, iGenerated,
                        // tag, user name and sWS, in that order. Only the tag and user name are
                        // used afterwards.
                        TCPHelper.PacketStringToUInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out uiAlarmusTimeStamp);
                        TCPHelper.PacketStringToInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out iGenerated);
                        TCPHelper.PacketStringToString(ref inBuffer, ref iPacketCursor, iPacketLength, out sTag);
                        TCPHelper.PacketStringToString(ref inBuffer, ref iPacketCursor, iPacketLength, out sUserName);
                        TCPHelper.PacketStringToString(ref inBuffer, ref iPacketCursor, iPacketLength, out sWS);

                        // Only the two listed client types are handled: for CLIENT_TYPE_NIMBUS the
                        // flag is set without sending anything, and any other client type does
                        // nothing.
                        switch (ASASServer.iClientType)
                        {
                            case ASASServer.CLIENT_TYPE_NIMBUS:
                                bSuccesToSend = true;
                                break;
                            case ASASServer.CLIENT_TYPE_JSON_SIMPLE:
                                {
                                    ASAS_JSon_Simple_Messages.AlarmCommand alarmCommand = new ASAS_JSon_Simple_Messages.AlarmCommand();
                                    alarmCommand.Tag = sTag;
                                    // The command carries the time it was handled here, not the
                                    // Alarmus timestamp read from the packet.
                                    alarmCommand.TimeStamp = ASAS_JSon_Simple_Messages.ISO8601.CreateISO8601UTCTimeStamp(System.DateTime.Now);
                                    // An empty user name leaves UserName at its default value
                                    // instead of an empty string.
                                    if (sUserName.Length > 0)
                                    {
                                        alarmCommand.UserName = sUserName;
                                    }
                                    switch (iPacketType)
                                    {
                                        case PACKETTYPE_ALARMEVENT_USACK:
                                            alarmCommand.Command = "Acknowledge";
                                            break;

                                        case PACKETTYPE_ALARMEVENT_UDISABLE:
                                            // Disable packets carry one more UInt32 after the
                                            // shared fields; it is read into uiAlarmusTimeStamp,
                                            // overwriting the earlier value, and is not used
                                            // further.
                                            TCPHelper.PacketStringToUInt32(ref inBuffer, ref iPacketCursor, iPacketLength, out uiAlarmusTimeStamp);
                                            alarmCommand.Command = "Disable";
                                            break;

                                        case PACKETTYPE_ALARMEVENT_UENABLE:
                                            alarmCommand.Command = "Enable";
                                            break;

                                        case PACKETTYPE_ALARMEVENT_UACTIVATE:
                                            alarmCommand.Command = "Activate";
                                            break;

                                        case PACKETTYPE_ALARMEVENT_UINACTIVE:
                                            alarmCommand.Command = "Inactivate";
                                            break;

                                        case PACKETTYPE_ALARMEVENT_REMOVE:
                                            alarmCommand.Command = "Delete";
                                            break;
                                    }
                                    // A null Command means no case above matched; nothing is sent,
                                    // and the failure line is logged because the flag stays false.
                                    if (alarmCommand.Command != null)
                                    {
                                        // Serialized with the shared ASASServer.JSonSerializer and
                                        // sent through SendToClient, which returns false when no
                                        // client connection exists.
                                        bSuccesToSend = SendToClient(ASASServer.JSonSerializer.Serialize(alarmCommand));
                                    }

                                    if (bSuccesToSend == true)
                                    {
                                        ASASServer.SysLog.SysLog("{0} - forward event ({1}/{2})", SocketClient.Description, sTag, iPacketType);
                                    }
                                    else
                                    {
                                        ASASServer.SysLog.SysLog("{0} - failed to forward event ({1}/{2})", SocketClient.Description, sTag, iPacketType);
                                    }
                                }
                                break;
                        }
                    }
                    break;
            }
        }
    }
}
