/*
 * Runs a server as either a Windows service or a console application, with its settings read from
 * an INI file that sits next to the executable. Main handles the install and uninstall switches,
 * creates the log folders, and then starts ASASServerService. Start runs ASASServer.Run on its own
 * thread, which builds the connections and then calls their cleanup methods every 100 ms until
 * IsRunning is cleared. Stop clears IsRunning and waits for Run to set RunHasStopped, so these two
 * static flags are the whole handshake between the threads. SysLogAndDebug writes log, alarm and
 * debug lines to daily files, keeps them in bounded memory lists and forwards them to setup
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;							// to use Thread
using System.IO;								// to use FileStream
using System.Net;								// to use IPEndPoint
using System.Net.Sockets;						// to use TcpClient
using System.Collections;						// to use Hastable
using System.Runtime.InteropServices;			// to use the calls to the Ini file
using System.ServiceProcess;					// to use ServiceBase
using System.Web.Script.Serialization;



namespace nsASASServer
{
    /// <summary>
    /// Holds the process-wide state as static fields. Any thread can reach the connections, the
    /// logger and the run flags through the class name.
    /// </summary>
    public class ASASServer
    {
        /// <summary>
        /// Built when the static fields of ASASServer are initialized, so its folder paths and line
        /// limits come from the INI file as it reads at that moment.
        /// </summary>
        public static SysLogAndDebug SysLog = new SysLogAndDebug();

        public static string ServiceName = "";
        public static string ServiceDescription = "";
        /// <summary>
        /// Set only by Run, on each of its exits. Stop polls it to know that the worker thread has
        /// finished.
        /// </summary>
        public static bool RunHasStopped = false;
        /// <summary>
        /// Shared debug writer. Debug opens it lazily, SysLogAndDebug.CyclicCleanup closes it after
        /// about ten seconds, and Run closes it at exit.
        /// </summary>
        public static System.IO.StreamWriter swDebugFile = null;
        public static JavaScriptSerializer JSonSerializer = new JavaScriptSerializer();

        /// <summary>
        /// Created in OnStart, so it exists only in service mode. Console mode never writes to it.
        /// </summary>
        public static System.Diagnostics.EventLog AppEventLog;
        /// <summary>
        /// Start sets it to true before the Run thread exists. Stop sets it to false, which ends
        /// the cleanup loop in Run.
        /// </summary>
        public static bool IsRunning;
        /// <summary>
        /// Guarded by null checks in Run, because Run itself never assigns it.
        /// </summary>
        public static nsASASServer_Client.TcpSocketServer ClientConnection;        // Connection actually used
        public static nsASASServer_Alarmus.TcpSocketClient AlarmusConnection;        // Connection actually used
        public static nsASASServer_ASASSetup.TcpSocketServer ASASSetupConnection;        // Connection actually used

        /// <summary>
        /// Values for the ClientType INI key. Run also uses iClientType as an index into the
        /// ProtocolType name table when it logs.
        /// </summary>
        public const int CLIENT_TYPE_NIMBUS = 0;
        public const int CLIENT_TYPE_JSON_SIMPLE = 1;

        public static int iClientType;
        /// <summary>
        /// Read with a default of "*.*.*.*". Nothing in this class reads it after that.
        /// </summary>
        public static string sClientAddressRange;
        /// <summary>
        /// Set just before the cleanup loop starts, after the two connection objects have been
        /// constructed.
        /// </summary>
        public static DateTime StartDateTime;

        /// <summary>
        /// Read in Run from the INI file. Both timeouts are converted from seconds to milliseconds
        /// there.
        /// </summary>
        public static int iClientServerPort;
        public static int iClientAckEchoTimeout;
        public static int iClientEchoTestInterval;

        private const int CleanupLoopInterval = 100;	// skeptar var CleanupLoopInterval:e meddisekund

        /// <summary>
        /// Worker body started by ASASServerService.Start. It reads the settings, creates the
        /// connections, runs the cleanup loop and then shuts everything down. Every path out of it
        /// ends by setting RunHasStopped.
        /// </summary>
        public static void Run()
        {
            iClientServerPort = PrivateProfile.GetIniFileInt("General", "ClientServerPort", 0);
            iClientAckEchoTimeout = PrivateProfile.GetIniFileInt("General", "ClientAckEchoTimeout", 45);
            iClientEchoTestInterval = PrivateProfile.GetIniFileInt("General", "ClientEchoTestInterval", 90);

            // The INI values are given in seconds, and zero or a negative value means off. For
            // example 45 becomes 45000 ms, while 0 or -3 becomes 0.
            iClientAckEchoTimeout = (iClientAckEchoTimeout > 0 ? iClientAckEchoTimeout * 1000 : 0);
            iClientEchoTestInterval = (iClientEchoTestInterval > 0 ? iClientEchoTestInterval * 1000 : 0);

            int iASASSetupServerPort = PrivateProfile.GetIniFileInt("General", "ASASSetupServerPort", 0);

            int iASASSetupKeepAliveInterval = PrivateProfile.GetIniFileInt("General", "ASASSetupKeepAliveInterval", 0);
            // Same conversion from seconds to milliseconds, where a value of 0 or less disables
            // the keep-alive.
            iASASSetupKeepAliveInterval = (iASASSetupKeepAliveInterval > 0 ? iASASSetupKeepAliveInterval * 1000 : 0);

            // Registers the two destination names that the debug output is allowed to cover.
            ASASServer.SysLog.DebugSourceOrDestinations.Add("Destination_Client");
            ASASServer.SysLog.DebugSourceOrDestinations.Add("Destination_Alarmus");

            iClientType = PrivateProfile.GetIniFileInt("General", "ClientType", CLIENT_TYPE_NIMBUS);
            sClientAddressRange = PrivateProfile.GetIniFileString("General", "ClientAddressRange", "*.*.*.*");

            // The Nimbus type (0) is also the default when ClientType is missing. Run then logs
            // and returns before any connection is created, and it sets RunHasStopped so that a
            // later Stop does not wait forever.
            if (iClientType == CLIENT_TYPE_NIMBUS)
            {
                iClientEchoTestInterval = 0;
                ASASServer.SysLog.SysLog("ClientType Nimbus is not implemented - press ESC to exit");
                RunHasStopped = true;
                return;
            }

            string sAlarmusServerAddress = PrivateProfile.GetIniFileString("General", "AlarmusServerAddress", "");

            int iAlarmusKeepAliveInterval = PrivateProfile.GetIniFileInt("General", "AlarmusKeepAliveInterval", 0);
            iAlarmusKeepAliveInterval = (iAlarmusKeepAliveInterval > 0 ? iAlarmusKeepAliveInterval * 1000 : 0);

            // The reconnect delay defaults to 30 s, which becomes 30000 ms. A value of 0 or less
            // gives 0.
            int iAlarmusReconnectInterval = PrivateProfile.GetIniFileInt("General", "AlarmusReconnectInterval", 30);
            iAlarmusReconnectInterval = (iAlarmusReconnectInterval > 0 ? iAlarmusReconnectInterval * 1000 : 0);

            string sAlarmSourceName = PrivateProfile.GetIniFileString("General", "AlarmSourceName", "");

            // Both of these objects are created before the loop, and the loop and the shutdown
            // code call them without null checks. Creating them is what starts their threads.
            AlarmusConnection = new nsASASServer_Alarmus.TcpSocketClient("Alarmus", sAlarmusServerAddress, iAlarmusKeepAliveInterval, iAlarmusReconnectInterval, sAlarmSourceName);

            ASASSetupConnection = new nsASASServer_ASASSetup.TcpSocketServer("ASAS_Setup", iASASSetupServerPort, iASASSetupKeepAliveInterval);

            StartDateTime = DateTime.Now;

            ASASServer.SysLog.SysLog("We run as ClientType '{0}'", nsASASServer_Client.TcpSocketServerThread.ProtocolType[iClientType]);

            ASASServer.SysLog.SysLog("All threads where started");

            // Each pass sleeps CleanupLoopInterval and then passes that same amount to every
            // CyclicCleanup as the elapsed time, so the timers inside them advance in 100 ms
            // steps.
            while (IsRunning)
            {
                Thread.Sleep(CleanupLoopInterval);

                if (ASASServer.ClientConnection != null)
                {
                    try
                    {
                        // Exceptions from the client connection are swallowed so that they cannot
                        // end the loop. The other cleanups are not guarded this way.
                        ASASServer.ClientConnection.CyclicCleanup(CleanupLoopInterval);
                    }
                    catch
                    {
                    }
                }

                ASASServer.AlarmusConnection.CyclicCleanup(CleanupLoopInterval);
                ASASServer.ASASSetupConnection.CyclicCleanup(CleanupLoopInterval);

                ASASServer.SysLog.CyclicCleanup(CleanupLoopInterval);
            }

            ASASServer.SysLog.SysLog("Closing sockets and threads");

            // Shutdown order: client first, then the alarm connection, a 100 ms pause, and the
            // setup server last.
            if (ASASServer.ClientConnection != null)
            {
                try
                {
                    ASASServer.ClientConnection.Shutdown();
                }
                catch
                {
                }
            }

            ASASServer.AlarmusConnection.Shutdown();

            Thread.Sleep(CleanupLoopInterval);

            ASASServer.ASASSetupConnection.Shutdown();

            // Closes the debug writer if a Debug call left it open. After this point SysLog still
            // writes, because it opens and closes its own file on each call.
            if (ASASServer.swDebugFile != null)
            {
                ASASServer.swDebugFile.Close();
            }

            ASASServer.SysLog.SysLog("All threads have been stopped");

            Thread.Sleep(CleanupLoopInterval);

            // Must be the last step, because Stop returns as soon as it sees this flag.
            RunHasStopped = true;
        }

        /// <summary>
        /// Entry point. It checks the INI file, runs the install or uninstall switch if one is
        /// given, creates the log folders, and then runs either as a service or as a console
        /// application.
        /// </summary>
        static void Main(string[] saArgs)
        {
            // Check that the INI file exists ...
            if (!System.IO.File.Exists(PrivateProfile.IniFileFullname()))
            {
                // The service name and every path depend on the INI file, so the program stops
                // here when the file is missing.
                System.Console.WriteLine("The INI file " + PrivateProfile.IniFileFullname() + " could not be found!");
                return;
            }

            ServiceName = PrivateProfile.GetIniFileString("General", "ServiceName", "ASASServer");
            ServiceDescription = PrivateProfile.GetIniFileString("General", "ServiceDescription", "EvreBex Alarmus Standard Alarm Source Server (ASASServer)");

            // Switches are compared in upper case, so /i and -I match too. The first install or
            // uninstall switch does its work and ends the program, and any other arguments are
            // ignored.
            foreach (String sArg in saArgs)
            {
                if (sArg.ToUpper() == "/I" || sArg.ToUpper() == "-I")
                {
                    try
                    {
                        // Uses the service name and description read from the INI file above.
                        // Failures are reported on the console and are not thrown.
                        ServiceHelpStuff.InstallService(ServiceName, ServiceDescription, "", "");
                        string sMessage = ServiceName + " was successfully installed as service. Please start it from Service Control Manager first time.";
                        Console.WriteLine(sMessage);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine("Failed to install service: " + ex.Message);
                    }

                    return;
                }

                if (sArg.ToUpper() == "/U" || sArg.ToUpper() == "-U")
                {
                    try
                    {
                        ServiceHelpStuff.UnInstallService(ServiceName);
                        string sMessage = ServiceName + " was successfully uninstalled as service";
                        Console.WriteLine(sMessage);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine("Failed to uninstall service: " + ex.Message);
                    }

                    return;
                }
            }

            // Create the folders early, in case we are running as a service ...

            try
            {
                // Each folder is created in its own try block, so a failure on one still lets the
                // others be tried. CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(PrivateProfile.SysLogFilesPath());
            }
            catch
            {
            }

            try
            {
                System.IO.Directory.CreateDirectory(PrivateProfile.AlarmLogFilesPath());
            }
            catch
            {
            }

            try
            {
                System.IO.Directory.CreateDirectory(PrivateProfile.DebugFilesPath());
            }
            catch
            {
            }

            // The mode depends only on whether a service with this name is installed. While it is
            // installed, every launch goes through ServiceBase.Run.
            if (ServiceHelpStuff.IsServiceInstalled(ServiceName))
            {
                ASASServer.SysLog.SysLog(ServiceName + " is starting as service");
                ASASServer.SysLog.SysLog("Using INI-file '" + PrivateProfile.IniFileFullname() + "'");

                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
			    {
				    new ASASServerService()
			    };
                // Blocks until the service control manager stops the service. Then OnStop does the
                // actual shutdown.
                ServiceBase.Run(ServicesToRun);
            }
            else // running as a normal application in console mode
            {
                ASASServerService AppToRun;
                AppToRun = new ASASServerService();

                ASASServer.SysLog.SysLog(ServiceName + " is starting as a normal application in console mode");
                ASASServer.SysLog.SysLog("Using INI-file '" + PrivateProfile.IniFileFullname() + "'");

                // Console mode calls Start and Stop directly instead of OnStart and OnStop, so no
                // event log is created.
                AppToRun.Start();

                Console.WriteLine("Press ESC to stop application");
                ConsoleKeyInfo cki;
                do
                {
                    // Any other key is read and ignored. Only ESC leaves the loop.
                    cki = Console.ReadKey();
                }
                while (cki.Key != ConsoleKey.Escape);

                ASASServer.SysLog.SysLog(ServiceName + " is stopping (is running as a normal application in console mode)");
                // Blocks until Run has finished its shutdown sequence.
                AppToRun.Stop();
                ASASServer.SysLog.SysLog(ServiceName + " was stopped (has run as a normal application in console mode)");
                // An empty format makes SysLog write a dashed separator line to the log file.
                ASASServer.SysLog.SysLog("");
            }
        }
    }

    /// <summary>
    /// Alarm state codes. Texts holds one label each for InActive (0), Active (1) and Acked (2), in
    /// that order. Unknown (-1) has no label, so a state must be checked before it is used as an
    /// index into Texts.
    /// </summary>
    public class AlarmStates
    {
        public const int Unknown = -1;
        public const int InActive = 0;
        public const int Active = 1;
        public const int Acked = 2;

        public static string[] Texts = new string[] { "ÅTERGÅTT", "AKTIVT", "KVITTERAT" };
    }

    /// <summary>
    /// Integer codes for how a tag prefix is chosen. Only the constants are defined here.
    /// </summary>
    public class TagPrefixRules
    {
        public const int None = 0;
        public const int FromRealEstateDatabase = 1;
        public const int FromSender = 2;
    }

    /// <summary>
    /// INI file access through the Win32 private profile functions, plus helpers that build paths
    /// from the INI settings. Every read opens the file named by IniFileFullname.
    /// </summary>
    public class PrivateProfile
    {
        /// <summary>
        /// Binds the wide-character (W) entry points, so strings are passed as UTF-16.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);

        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileIntW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int iDefault, string lpFilename);

        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);

        /// <summary>
        /// Returns the folder of the executing assembly, which is where the INI file is looked for.
        /// </summary>
        public static string ApplicationPath()								// getter the application-path
        {
            string sFullName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            FileInfo fFile = new FileInfo(sFullName);
            return fFile.Directory.FullName;
        }

        public static string DataPath()									// getter the data-path
        {
            // The default data path is
            // CommonApplicationData\EvreBex\ASASServer\<AlarmSourceName>, and a DataPath key in
            // the INI file overrides it. A trailing backslash is always ensured.
            string sDatafilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\EvreBex\\ASASServer\\" + GetIniFileString("General", "AlarmSourceName", "unknown");
            sDatafilePath = GetIniFileString("General", "DataPath", sDatafilePath);

            if (!sDatafilePath.EndsWith("\\"))
                sDatafilePath += "\\";

            return sDatafilePath;
        }

        /// <summary>
        /// Settings live in the application folder. This is what puts the INI file beside the
        /// executable.
        /// </summary>
        public static string SettingsPath()								// getter the settings-path
        {
            return ApplicationPath();
        }

        public static string SysLogFilesPath()					// getter the SysLogFilesPath
        {
            // DataPath always ends with a backslash, so plain concatenation gives a subfolder of
            // it. Callers add "\\" plus the file name to build files inside.
            return DataPath() + "SysLogFiles";
        }

        public static string AlarmLogFilesPath()					// getter the AlarmLogFilesPath
        {
            return DataPath() + "AlarmLogFiles";
        }

        public static string DebugFilesPath()						// getter the DebugFilesPath
        {
            return DataPath() + "DebugFiles";
        }

        public static string IniFileFullname()							// constructs the inifile path and name
        {
            return SettingsPath() + "\\ASASServer.ini";
        }

        /// <summary>
        /// Fills a 1024-character buffer and keeps the text before the first NUL. For example, a
        /// value of abc comes back as "abc\0" followed by leftover spaces, and the split gives
        /// "abc". Because of the buffer size, values longer than 1023 characters are cut short.
        /// </summary>
        public static string GetIniFileString(string category, string key, string defaultValue)
        {
            string ret = new String(' ', 1024);
            GetPrivateProfileString(category, key, defaultValue, ret, 1024, IniFileFullname());
            string[] saOutString = ret.Split('\0');

            return saOutString[0];
        }

        public static int GetIniFileInt(string category, string key, int defaultValue)
        {
            // When the key is missing, GetPrivateProfileInt returns defaultValue.
            return GetPrivateProfileInt(category, key, defaultValue, IniFileFullname());
        }

        public static void WriteIniFileString(string category, string key, string value)
        {
            WritePrivateProfileString(category, key, value, IniFileFullname());
        }

        public static void WriteIniFileInt(string category, string key, int value)
        {
            // The integer is stored as its decimal text, which GetIniFileInt can read back.
            WritePrivateProfileString(category, key, value.ToString(), IniFileFullname());
        }


        /// <summary>
        /// Passing null as the section name asks the API for every section name in iniFile. These
        /// arrive NUL-separated, followed by an extra NUL.
        /// </summary>
        public static List<string> GetCategories(string iniFile)
        {
            // Returns the categories after a "Sections" request
            string ret = new String(' ', 65536);
            GetPrivateProfileString(null, null, null, ret, 65536, iniFile);

            List<string> cats = new List<string>(ret.Split('\0'));
            // For the reply "A\0B\0\0" followed by spaces, the split gives A, B, an empty entry
            // and the tail of spaces. Dropping the last two entries leaves A and B.
            cats.RemoveRange(cats.Count - 2, 2);
            return cats;
        }

        public static List<string> GetKeys(string iniFile, string category)
        {
            // Returns the keys for the given category
            string returnString = new String(' ', 32768);
            // Passing null as the key lists every key in the section, in the same NUL-separated
            // form as GetCategories.
            GetPrivateProfileString(category, null, null, returnString, 32768, iniFile);

            List<string> keys = new List<string>(returnString.Split('\0'));
            // Drops the empty entry and the unused tail of the buffer, as in GetCategories.
            keys.RemoveRange(keys.Count - 2, 2);
            return keys;
        }


        /// <summary>
        /// Returns the piece at position iItem after splitting on chDelimiter. For example,
        /// Item("a;b;c", 1, ';') gives "b", and an index of 5 gives "".
        /// </summary>
        public static string Item(string sString, int iItem, char chDelimiter)		// breaks the string up into individual strings separated by the delimiters
        {
            string[] saString;
            saString = sString.Split(chDelimiter);

            if (saString.GetLength(0) > iItem)
            {
                return saString[iItem];
            }
            else
            {
                return "";
            }
        }

    }

    /// <summary>
    /// Reads and writes packet fields as NUL-terminated ISO-8859-1 text. The position or length
    /// argument is passed by ref and moved past each field.
    /// </summary>
    public class TCPHelper
    {
        /// <summary>
        /// Returns true whenever the field was non-empty, even if the text is not a number. In that
        /// case TryParse leaves ulValue at 0, not at ulDefault. An empty or unterminated field
        /// returns false with ulDefault.
        /// </summary>
        public static bool PacketStringToUInt32(ref byte[] ReceiveBuffer, ref int iPacketPosition, int iPacketLength, out uint ulValue, uint ulDefault = 0)
        {
            ulValue = ulDefault;

            string sText;
            if (PacketStringToString(ref ReceiveBuffer, ref iPacketPosition, iPacketLength, out sText, ""))
            {
                uint.TryParse(sText, out ulValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same contract as PacketStringToUInt32, for signed values. For example, "-7" gives -7 and
        /// true, "x" gives 0 and true, and an empty field gives iDefault and false.
        /// </summary>
        public static bool PacketStringToInt32(ref byte[] ReceiveBuffer, ref int iPacketPosition, int iPacketLength, out int iValue, int iDefault = 0)
        {
            iValue = iDefault;

            string sText;
            if (PacketStringToString(ref ReceiveBuffer, ref iPacketPosition, iPacketLength, out sText, ""))
            {
                int.TryParse(sText, out iValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the field that starts at iPacketPosition and ends at a NUL before iPacketLength.
        /// Example: a buffer holding "12\0ab\0" with length 6 gives "12" and position 3, then "ab"
        /// and position 6. A third read finds no NUL, returns the default and leaves the position
        /// at 6.
        /// </summary>
        public static bool PacketStringToString(ref byte[] ReceiveBuffer, ref int iPacketPosition, int iPacketLength, out string sText, string sDefault = "")
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");    // 8 bit encoding

            int iLengthToZero;

            // Counts the bytes up to the NUL. The loop stops at iPacketLength, so it never reads
            // past the end of the packet.
            for (iLengthToZero = 0; iLengthToZero < iPacketLength - iPacketPosition && ReceiveBuffer[iPacketPosition + iLengthToZero] != 0; iLengthToZero++)
            {
            }

            if (iLengthToZero < iPacketLength - iPacketPosition) // Null-byte found in packet ?
            {
                if (iLengthToZero > 0) // non empty null-terminated string found ?
                {
                    sText = enc.GetString(ReceiveBuffer, iPacketPosition, iLengthToZero);
                    // The literal text null, in any letter case, is treated as an empty value, but
                    // it still counts as a present field and the method returns true.
                    if (sText.Equals("null", StringComparison.OrdinalIgnoreCase))
                    {
                        sText = "";
                    }
                    iPacketPosition += iLengthToZero;
                    // Moves past the NUL terminator as well, so the next call starts at the next
                    // field.
                    iPacketPosition++;
                    return true;
                }

                // Blankfield og try to use default

                sText = sDefault;
                // An empty field uses only its NUL byte. The position steps over that byte, and
                // the default is returned with false.
                iPacketPosition++;

                return false;
            }

            // Maybe some error ocurred!

            sText = sDefault;
            // With no terminator, the position jumps to the end of the packet, so every later read
            // on this packet also returns its default.
            iPacketPosition = iPacketLength;

            return false;
        }

        /// <summary>
        /// Appends the decimal text and a NUL, and moves iPacketLength past both. For example, -5
        /// adds the bytes '-', '5', 0 and moves the length by 3. The caller's buffer must have
        /// room, otherwise CopyTo throws.
        /// </summary>
        public static void Int32toStringPacket(ref byte[] SendBuffer, ref int iPacketLength, int iValue)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");    // 8 bit encoding

            byte[] bToSend = enc.GetBytes(iValue.ToString());
            bToSend.CopyTo(SendBuffer, iPacketLength);
            iPacketLength += bToSend.GetLength(0);

            enc.GetBytes("\0").CopyTo(SendBuffer, iPacketLength);
            iPacketLength++;

        }

        public static void UInt32toStringPacket(ref byte[] SendBuffer, ref int iPacketLength, uint uiValue)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");    // 8 bit encoding

            byte[] bToSend = enc.GetBytes(uiValue.ToString());
            bToSend.CopyTo(SendBuffer, iPacketLength);
            iPacketLength += bToSend.GetLength(0);

            enc.GetBytes("\0").CopyTo(SendBuffer, iPacketLength);
            iPacketLength++;
        }

        /// <summary>
        /// A null sText writes only the NUL, which PacketStringToString reads back as an empty
        /// field with its default.
        /// </summary>
        public static void StringtoStringPacket(ref byte[] SendBuffer, ref int iPacketLength, string sText)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");    // 8 bit encoding

            if (sText != null)
            {
                enc.GetBytes(sText).CopyTo(SendBuffer, iPacketLength);
                iPacketLength += enc.GetBytes(sText).GetLength(0);
            }

            enc.GetBytes("\0").CopyTo(SendBuffer, iPacketLength);
            iPacketLength++;
        }

        /// <summary>
        /// Closes the stream first and then the client. Each reference passed by the caller is set
        /// to null only if its Close call does not throw.
        /// </summary>
        public static void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient)
        {
            if (networkStream != null)
            {
                try
                {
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

        /// <summary>
        /// Trims both ends and reduces every run of spaces to a single space, one space per pass.
        /// For example, "  a   b " becomes "a b". Tabs are left as they are.
        /// </summary>
        public static string TrimSpace(string InString)
        {
            String OutString = InString.Trim();
            int SpaceIndex = OutString.IndexOf("  ");
            while (SpaceIndex >= 0)
            {
                OutString = OutString.Substring(0, SpaceIndex) + OutString.Substring(SpaceIndex + 1);
                SpaceIndex = OutString.IndexOf("  ");
            }

            return OutString;
        }

        /// <summary>
        /// Seconds since 1970-01-01, counted on the same clock as dtTimeStamp, with no time zone
        /// conversion. For example, 1970-01-02 00:00:00 gives 86400. Times before 1970 or past the
        /// uint range overflow in Convert.ToUInt32, and the result is then 0.
        /// </summary>
        public static uint GetCstyleTimeFormat(DateTime dtTimeStamp)
        {
            uint dtUint;
            try
            {
                dtUint = Convert.ToUInt32((dtTimeStamp - new DateTime(1970, 1, 1)).TotalSeconds);
            }
            catch
            {
                dtUint = 0;
            }
            return dtUint;


        }
    }

    /// <summary>
    /// Logger shared by all threads. File writes, the memory buffers and the forwarding to setup
    /// clients are serialized by locking this instance.
    /// </summary>
    public class SysLogAndDebug
    {
        /// <summary>
        /// Direction codes for Debug, each of which selects the label in its prefix.
        /// </summary>
        public const int Direction_ASASServer2Client = 0;
        public const int Direction_Client2ASASServer = 1;
        public const int Direction_ASASServer2AlarmusServer = 2;
        public const int Direction_AlarmusServer2ASASServer = 3;

        /// <summary>
        /// In-memory copies of recent lines, held in the same form that is sent to setup clients.
        /// The oldest lines are dropped once the Max limits are passed.
        /// </summary>
        public List<string> sDebugLines = new List<string>();
        public List<string> sSysLogLines = new List<string>();

        /// <summary>
        /// Read once, when the object is constructed.
        /// </summary>
        public int MaxDebugLines = PrivateProfile.GetIniFileInt("General", "MaxDebugLines", 500);
        public int MaxSysLogLines = PrivateProfile.GetIniFileInt("General", "MaxSysLogLines", 500);

        public string sSysLogFilePath;
        public string sAlarmLogFilePath;
        public string sDebugFilePath;
        public string sUnrecognizedMailPath;

        /// <summary>
        /// Starts at 0, which is never a day of the month, so the first CyclicCleanup call always
        /// runs the file cleanup.
        /// </summary>
        public int LastCleanupDay = 0;

        /// <summary>
        /// Milliseconds the debug writer has been open, as counted by CyclicCleanup.
        /// </summary>
        public int DebugFileCloseTimer = 0;

        public List<string> DebugSourceOrDestinations = new List<string>();

        public SysLogAndDebug()
        {
            sSysLogFilePath = PrivateProfile.SysLogFilesPath();
            sAlarmLogFilePath = PrivateProfile.AlarmLogFilesPath();
            sDebugFilePath = PrivateProfile.DebugFilesPath();
        }

        /// <summary>
        /// Called every 100 ms from Run. File deletion runs once each time the day of the month
        /// changes, and the debug file is closed after ten seconds of accumulated open time.
        /// </summary>
        public void CyclicCleanup(int iElapsedMillisecs)
        {
            if (LastCleanupDay != DateTime.Now.Day)
            {
                DeleteLogFiles(sSysLogFilePath, "SysLog_????????.Log", PrivateProfile.GetIniFileInt("General", "DaysToKeepLogFiles", 90));
                DeleteLogFiles(sAlarmLogFilePath, "AlarmLog_????????.Log", PrivateProfile.GetIniFileInt("General", "DaysToKeepLogFiles", 90));
                DeleteLogFiles(sDebugFilePath, "Debug_????????.Log", PrivateProfile.GetIniFileInt("General", "DaysToKeepDebugFiles", 14));
                LastCleanupDay = DateTime.Now.Day;
            }

            if (ASASServer.swDebugFile != null)
            {
                DebugFileCloseTimer += iElapsedMillisecs;
                // At 100 ms per call, this is reached after 100 calls with the file open. Debug
                // reopens the file, named by the current date, the next time it writes.
                if (DebugFileCloseTimer >= 10000)
                {
                    lock (this)
                    {
                        ASASServer.swDebugFile.Close();
                        ASASServer.swDebugFile = null;
                        DebugFileCloseTimer = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The file names end in eight date characters followed by ".Log". The date is taken as the
        /// 8 characters that come before the last 4 and is parsed as yyyyMMdd.
        /// </summary>
        public void DeleteLogFiles(string LogFilePath, string LogFileName, int DaysToKeepFiles)
        {
            IFormatProvider culture = new System.Globalization.CultureInfo("en-US");

            string[] sFiles = Directory.GetFiles(LogFilePath, LogFileName);

            foreach (string sFileName in sFiles)
            {
                if (sFileName.Length <= 12)
                {
                    continue;
                }

                string sDate = sFileName.Substring(sFileName.Length - 12, 8);

                try
                {
                    DateTime dtTest = DateTime.ParseExact(sDate, "yyyyMMdd", culture);
                    // A file is deleted once its date plus DaysToKeepFiles is earlier than now.
                    // With 90 days, a file is removed at the first cleanup after 90 days have
                    // passed since its date. Names whose date does not parse are skipped by the
                    // catch block.
                    if (dtTest.AddDays(DaysToKeepFiles).CompareTo(DateTime.Now) < 0)
                    {
                        File.Delete(sFileName);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Appends one tab-separated line to the alarm log. The line holds the event type, tag,
        /// date, time, name, category, description and user.
        /// </summary>
        public void AddAlarmEvent(int iEventType, string sTagName, string sName, string sDescription, int iCategory, DateTime dtTimeStamp, string sUserName)
        {
            string sAlarmLine = iEventType + "\t" +
                                sTagName + "\t" +
                                string.Format("{0:yyyy-MM-dd}", dtTimeStamp) + "\t" +
                                string.Format("{0:HH:mm:ss}", dtTimeStamp) + "\t" +
                                sName + "\t" +
                                iCategory + "\t" +
                                sDescription + "\t" +
                                sUserName;

            // The file is chosen by today's date, not by dtTimeStamp, so an event with an earlier
            // timestamp still goes into today's file.
            string sAlarmLogFileName = this.sAlarmLogFilePath + "\\AlarmLog_" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMdd}", DateTime.Now) + ".Log";

            lock (this)
            {
                try
                {
                    // The file is opened and closed for each event under the lock, so lines from
                    // different threads do not interleave. Write errors are dropped.
                    StreamWriter swEventFile = File.AppendText(sAlarmLogFileName);
                    swEventFile.WriteLine(sAlarmLine);
                    swEventFile.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes a timestamped message to the console and to the daily SysLog file. It also stores
        /// the message in memory and sends it to any setup clients that are connected.
        /// </summary>
        public void SysLog(string sFormat, params object[] pArg)
        {
            string sTimePlusText = string.Format("{0:HH:mm:ss}", DateTime.Now) + " " + string.Format(sFormat, pArg);

            string sSysLogFileName = this.sSysLogFilePath + "\\SysLog_" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMdd}", DateTime.Now) + ".Log";

            // DEL, LF, CR and TAB become '?', which keeps each console and file entry on one line.
            // The memory copy built further down is made from the raw text again and does not have
            // these replacements.
            sTimePlusText = sTimePlusText.Replace((char)0x7F, '?');
            sTimePlusText = sTimePlusText.Replace((char)0x0A, '?');
            sTimePlusText = sTimePlusText.Replace((char)0x0D, '?');
            sTimePlusText = sTimePlusText.Replace((char)0x09, '?');

            lock (this)
            {
                Console.WriteLine(string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " " + sTimePlusText);

                // Write to SysLogFile

                try
                {
                    StreamWriter swEventFile = File.AppendText(sSysLogFileName);
                    // An empty format writes a separator line to the file instead of a bare time
                    // stamp. The console still shows the date and time.
                    if (sFormat.Length == 0)
                    {
                        swEventFile.WriteLine("------------------------------------------------------------------------------------------------------------------------");
                    }
                    else
                    {
                        swEventFile.WriteLine(sTimePlusText);
                    }
                    swEventFile.Close();
                }
                catch
                {
                }

                // Tab-separated record starting with SYSLOG_ADD and ending in CRLF. This same form
                // is kept in memory and sent to setup clients.
                sTimePlusText = "SYSLOG_ADD\t" + string.Format("{0:yyyy-MM-dd}", DateTime.Now) + "\t" + string.Format("{0:HH:mm:ss}", DateTime.Now) + "\t" + string.Format(sFormat, pArg) + "\r\n";

                // Write to memory Buffer, so it can be viewed later ...

                sSysLogLines.Add(sTimePlusText);
                while (sSysLogLines.Count > MaxSysLogLines)
                {
                    sSysLogLines.RemoveAt(0);
                }

                // And send to the listening setup clients ...

                if (ASASServer.ASASSetupConnection != null && ASASServer.ASASSetupConnection.SocketServerThread != null)
                {
                    // Locks the connection object as well, so this send does not overlap with
                    // others that lock it.
                    lock (ASASServer.ASASSetupConnection)
                    {
                        ASASServer.ASASSetupConnection.SocketServerThread.SendString(sTimePlusText);
                    }
                }
            }
        }

        /// <summary>
        /// Formats a buffer and/or a string as debug lines. Each line goes to the daily debug file
        /// when ContinousDebug is non-zero, and always to the memory buffer and the setup clients.
        /// </summary>
        public void Debug(int iDirection, string sDescription, string sDestinationAddress, byte[] bBuffer, int iOffset, int iBufferLength, string sBuffer, bool bForceBinary = false)
        {
            string sInString = "";

            if (iBufferLength > 0 && bBuffer != null)
            {
                for (int iCntr = iOffset; iCntr < iOffset + iBufferLength; iCntr++)
                {
                    // Bytes below 32 or above 127 appear as their decimal value in angle brackets,
                    // except LF, which is kept so that lines can be split on it below.
                    // bForceBinary writes every byte this way. For example, 'A', 13, 10 gives
                    // "A<13>" followed by a newline.
                    if (((bBuffer[iCntr] < 32 || bBuffer[iCntr] > 127) && bBuffer[iCntr] != 10) || bForceBinary)
                    {
                        sInString += "<" + bBuffer[iCntr].ToString("D") + ">";
                    }
                    else
                    {
                        sInString += Encoding.Default.GetString(bBuffer, iCntr, 1);
                    }
                }
            }
            if (sBuffer != null)
            {
                sInString += sBuffer;
            }

            // ------------------------------------
            // Building the outstring-prefix
            // ------------------------------------

            string sPrefix = sDescription + "\t" + sDestinationAddress + "\t";

            // An unknown direction adds no direction column to the prefix.
            switch (iDirection)
            {
                case SysLogAndDebug.Direction_ASASServer2Client:
                    sPrefix += "ASAS -> Client\t";
                    break;
                case SysLogAndDebug.Direction_ASASServer2AlarmusServer:
                    sPrefix += "ASAS -> Alarmus\t";
                    break;
                case SysLogAndDebug.Direction_Client2ASASServer:
                    sPrefix += "ASAS <- Client\t";
                    break;
                case SysLogAndDebug.Direction_AlarmusServer2ASASServer:
                    sPrefix += "ASAS <- Alarmus\t";
                    break;
            }

            // ------------------------------------
            // Split in multiple lines ?
            // ------------------------------------

            bool bFirstLine = true;

            // Splits the text at each LF and marks each break with <10>. Only the first line gets
            // a date and time, and later lines start with two tabs so that the columns stay
            // aligned.
            while (sInString.Length > 0)
            {
                string sLine;
                int iPos = sInString.IndexOf('\n');
                if (iPos >= 0)
                {
                    sLine = sInString.Substring(0, iPos) + "<10>";

                    try
                    {
                        sInString = sInString.Substring(iPos + 1);
                    }
                    catch
                    {
                        sInString = "";
                    }
                }
                else
                {
                    sLine = sInString;
                    sInString = "";
                }

                string sOutString;
                if (bFirstLine)
                {
                    sOutString = string.Format("{0:yyyy-MM-dd}", DateTime.Now) + "\t" + string.Format("{0:HH:mm:ss}", DateTime.Now) + "\t";
                }
                else
                {
                    sOutString = "\t\t";
                }
                bFirstLine = false;

                // Add prefix and line, and terminate with crlf

                sOutString = sOutString + sPrefix + sLine + "\r\n";

                lock (this)
                {
                    // Write the line to the open file - if debug, remark for speed.

                    if (PrivateProfile.GetIniFileInt("General", "ContinousDebug", 0) != 0)
                    {
                        try
                        {
                            if (ASASServer.swDebugFile == null)
                            {
                                string sDebugFileName = sDebugFilePath + "\\Debug_" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMdd}", DateTime.Now) + ".Log";
                                // Opens the shared writer for today's file. CyclicCleanup closes
                                // it again after ten seconds of open time.
                                ASASServer.swDebugFile = File.AppendText(sDebugFileName);
                            }

                            ASASServer.swDebugFile.Write(sOutString);
                        }
                        catch
                        {
                        }
                    }

                    // Make an extra line for the ongoing display

                    sOutString = "DEBUG_ADD\t" + sOutString;

                    sDebugLines.Add(sOutString);
                    while (sDebugLines.Count > MaxDebugLines)
                    {
                        sDebugLines.RemoveAt(0);
                    }

                    // And send to the listening setup clients ...

                    if (ASASServer.ASASSetupConnection != null && ASASServer.ASASSetupConnection.SocketServerThread != null)
                    {
                        lock (ASASServer.ASASSetupConnection)
                        {
                            ASASServer.ASASSetupConnection.SocketServerThread.SendString(sOutString);
                        }
                    }
                }
            }

        }
    }

    /// <summary>
    /// Service wrapper around ASASServer.Run. The console path calls Start and Stop on it directly.
    /// </summary>
    public class ASASServerService : System.ServiceProcess.ServiceBase
    {
        private System.ComponentModel.Container components = null;
        private Thread RunThread;

        public ASASServerService()
        {
            // AutoLog is off, and the start and stop messages are written by hand in OnStart,
            // OnStop and OnShutdown.
            this.AutoLog = false;
            this.CanStop = true;
            this.CanShutdown = true;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = ASASServer.ServiceName;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Creates the event log handle before Start, since OnStop and OnShutdown write through
            // it later.
            ASASServer.AppEventLog = new System.Diagnostics.EventLog("Application", ".", this.ServiceName);

            Start();

            ASASServer.AppEventLog.WriteEntry(ASASServer.ServiceName + " was started", System.Diagnostics.EventLogEntryType.Information);
            ASASServer.SysLog.SysLog(ASASServer.ServiceName + " was started as a Service");
        }

        public void Start()
        {
            // Run loops until IsRunning is false, so it gets its own thread and OnStart can return
            // to the service manager. IsRunning is set before Run starts, so a Stop() that comes
            // while Run is still starting is not overwritten.
            ASASServer.IsRunning = true;
            // Uses a plain foreground thread with no join. Stop waits on RunHasStopped instead.
            RunThread = new Thread(ASASServer.Run);
            RunThread.Start();
        }


        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            ASASServer.SysLog.SysLog(ASASServer.ServiceName + " is stopping (running as Service)");

            ASASServer.AppEventLog.WriteEntry(ASASServer.ServiceName + " is stopping", System.Diagnostics.EventLogEntryType.Information);
            Stop();
            ASASServer.AppEventLog.WriteEntry(ASASServer.ServiceName + " was stopped", System.Diagnostics.EventLogEntryType.Information);

            ASASServer.SysLog.SysLog(ASASServer.ServiceName + " was stopped (was run as Service)");
            ASASServer.SysLog.SysLog("");
        }

        protected override void OnShutdown()
        {
            ASASServer.SysLog.SysLog(ASASServer.ServiceName + " is stopping  due to system shutdown (running as Service)");

            // Each event log write has its own guard, so a failure there cannot keep Stop from
            // running during a system shutdown.
            try
            {
                ASASServer.AppEventLog.WriteEntry(ASASServer.ServiceName + " is stopping due to system shutdown", System.Diagnostics.EventLogEntryType.Information);
            }
            catch
            {
            }

            Stop();

            try
            {
                ASASServer.AppEventLog.WriteEntry(ASASServer.ServiceName + " was stopped due to system shutdown", System.Diagnostics.EventLogEntryType.Information);
            }
            catch
            {
            }

            ASASServer.SysLog.SysLog(ASASServer.ServiceName + " was stopped due to system shutdown (was run as Service)");
            ASASServer.SysLog.SysLog("");
        }

        /// <summary>
        /// Tells Run to leave its loop, then polls every 20 ms until Run reports that it has
        /// finished. The call blocks for as long as Run's shutdown takes.
        /// </summary>
        public void Stop()
        {
            ASASServer.IsRunning = false;

            while (!ASASServer.RunHasStopped)
            {
                Thread.Sleep(20);
            }
        }
    }
}
