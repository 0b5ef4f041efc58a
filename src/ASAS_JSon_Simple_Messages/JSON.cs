/*
 * Plain message classes sent and received as JSON text. Each class presets MsgType to name its
 * kind. Header carries only MsgType, so a packet can be read once to learn its kind and then read
 * again as the full class.
 */
namespace ASAS_JSon_Simple_Messages
{
	public class Header
	{
		public string MsgType;
	}
	public class EchoTest
	{
		public string MsgType = "EchoTest";
	}
	public class EchoAck
	{
		public string MsgType = "EchoAck";
	}
	public class AlarmEvent
	{
		public string MsgType = "AlarmEvent";
		public string EventType;
		public string TimeStamp;
		public string Tag;
		public string Name;
		public string Description;
		public string UserName;
		public int Priority;
	
		/// <summary>
		/// Stamps each new event with the current local time converted to UTC and formatted as
		/// yyyy-MM-ddTHH:mm:ss.fffZ, so an event built for sending already has its creation time.
		/// </summary>
		public AlarmEvent()
		{
			TimeStamp = ISO8601.CreateISO8601UTCTimeStamp(System.DateTime.Now);
		}
	}
	public class AlarmCommand
	{
		public string MsgType = "AlarmCommand";
		public string Command;
		public string TimeStamp;
		public string Tag;
		public string UserName;
	}
	public class ServerCommandAndResponse
	{
		public string MsgType = "ServerCommandAndResponse";
		public string Command;
		public string Response;

		public ServerCommandAndResponse()
		{
		}
		/// <summary>
		/// RunThread uses this form to send a bare command with a null Response.
		/// </summary>
		public ServerCommandAndResponse(string sCommand, string sResponse)
		{
			Command = sCommand;
			Response = sResponse;
		}
	}
	public class AlarmObject
	{
		public string MsgType = "AlarmObject";
		public string Status;
		public string ActiveTimeStamp;
		public string AckedTimeStamp;
		public string InactiveTimeStamp;
		public string DisabledTimeStamp;
		public string DisabledExpireTime;
		public string Tag;
		public string Name;
		public string Description;
		public string LastAckedByUserName;
		public string LastDisabledByUserName;
		public string LastEnabledByUserName;
		public int Priority;
	}
}
