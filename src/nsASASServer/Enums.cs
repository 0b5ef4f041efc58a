namespace nsASASServer
{
    /// <summary>
    /// The client protocols, as ASASServer.CLIENT_TYPE_* and the index of
    /// TcpSocketServerThread.ProtocolType.
    /// </summary>
    public enum enumProtocolType
    {
        Nimbus = 0,
        SimpleJSon_under_TCP = 1
    }

    /// <summary>
    /// The direction of a client's data, passed as SysLogAndDebug.Debug's iDirection.
    /// </summary>
    public class enumDebugType
    {
        public const int SendData = SysLogAndDebug.Direction_ASASServer2Client;
        public const int ReadData = SysLogAndDebug.Direction_Client2ASASServer;
    }

    /// <summary>
    /// What an AlarmEvent from the client asks for besides an event.
    /// </summary>
    public enum enumJSonDo
    {
        NoIDo,
        IDelete
    }

    /// <summary>
    /// An AlarmEvent's EventType, sent to Alarmus as the TcpSocketClientThread.EVENTTYPE_* value.
    /// </summary>
    public enum enumAlarmStatusCommand
    {
        Activate = 0,
        Inactivate = 1,
        Acknowledge = 2,
        Disable = 3,
        Enable = 4
    }

    /// <summary>
    /// An AlarmObject's Status, sent to Alarmus as the TcpSocketClient.ALARM_STATUS_* value.
    /// </summary>
    public enum enumJSonAlarmObjectState
    {
        Normal = nsASASServer_Alarmus.TcpSocketClient.ALARM_STATUS_NORMAL,
        ActiveUnacked = nsASASServer_Alarmus.TcpSocketClient.ALARM_STATUS_ACTIVE_UNACKED,
        ActiveAcked = nsASASServer_Alarmus.TcpSocketClient.ALARM_STATUS_ACTIVE_ACKED,
        InactiveUnacked = nsASASServer_Alarmus.TcpSocketClient.ALARM_STATUS_INACTIVE_UNACKED,
        Disabled = nsASASServer_Alarmus.TcpSocketClient.ALARM_STATUS_DISABLED
    }
}
