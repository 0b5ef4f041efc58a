using System;
using System.Globalization;

namespace ASAS_JSon_Simple_Messages
{

	/// <summary>
	/// This class can convert a DateTime class to an ISO8601 UTC timestamp.
	/// </summary>
	public static class ISO8601
	{
		/// <summary>
		/// Always formats in UTC with milliseconds and a literal Z. Invariant culture keeps the
		/// separators independent of the machine locale.
		/// </summary>
		public static string CreateISO8601UTCTimeStamp(DateTime dtTimeStamp)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}T{0:HH:mm:ss.fff}Z", dtTimeStamp.ToUniversalTime());
		}
		public static DateTime UnpackISO8601UTCTimeStamp(ref string sDateTime)
		{
			try
			{
				// Upper-casing lets a lowercase t or z still parse. K accepts Z or an offset, and
				// a string with neither is taken as UTC.
				return DateTime.ParseExact(sDateTime.ToUpper(), "yyyy-MM-dd\\THH:mm:ss.fffK", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
			}
			catch
			{
				// some things don't allow milliseconds
				try
				{
					return DateTime.ParseExact(sDateTime.ToUpper(), "yyyy-MM-dd\\THH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
				}
				catch
				{
					// Neither form: the caller gets the parse error, not a made-up time
					throw;
				}
			}
		}
	}
}
