/*
 * Wraps the Windows Service Control Manager calls of advapi32 through P/Invoke to register, remove
 * and look up a service by name. InstallService and UnInstallService first open a manager handle,
 * then create or open a service handle, and close both in finally blocks in reverse order, so a
 * thrown Win32Exception leaves no handle open. IsServiceInstalled does not throw on a failed call:
 * it turns any failed open into false.
 */
using System;
using System.ComponentModel;                    // to use Win32Exception
using System.Runtime.InteropServices;           // to use the calls to the Service Control Manager

namespace nsASASServer
{
    /// <summary>
    /// Installs, uninstalls and looks up this program as a service in the Service Control Manager.
    /// A failure throws, with the Win32 error of the call that failed.
    /// </summary>
    public class ServiceHelpStuff
    {
        /// <summary>
        /// Access rights: connect and query-status are the least that IsServiceInstalled needs,
        /// while install and uninstall ask for all access to create and delete.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_QUERY_STATUS = 0x0004;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// Own-process service, started by the manager at boot, whose failure to start is logged
        /// without stopping the boot.
        /// </summary>
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_AUTO_START = 0x00000002;
        private const uint SERVICE_ERROR_NORMAL = 0x00000001;

        /// <summary>
        /// SetLastError keeps the Win32 error of a failed call for Marshal.GetLastWin32Error, and
        /// ExactSpelling with the W entry points binds straight to the Unicode functions.
        /// </summary>
        [DllImport("ADVAPI32.DLL", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

        /// <summary>
        /// Returns IntPtr.Zero on failure; a null dependency list means none, and IntPtr.Zero for
        /// lpdwTagId asks for no tag.
        /// </summary>
        [DllImport("ADVAPI32.DLL", EntryPoint = "CreateServiceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl,
                                                   string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("ADVAPI32.DLL", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// Only marks the service for deletion; Windows removes it once it has stopped and every
        /// handle to it is closed.
        /// </summary>
        [DllImport("ADVAPI32.DLL", EntryPoint = "DeleteService", SetLastError = true, ExactSpelling = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("ADVAPI32.DLL", EntryPoint = "CloseServiceHandle", SetLastError = true, ExactSpelling = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// sDescription becomes the service's display name, and the binary path is the location of
        /// the running assembly; sUserName must not be null, since its Length is read.
        /// </summary>
        public static void InstallService(string sName, string sDescription, string sUserName, string sPassword)
        {
            // Null machine and database names select the local machine and its active service
            // database.
            IntPtr hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                // An empty account runs the service as the local system account.
                IntPtr hService = CreateService(hSCManager, sName, sDescription, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                                                System.Reflection.Assembly.GetExecutingAssembly().Location, null, IntPtr.Zero, null,
                                                (sUserName.Length > 0 ? sUserName : null), (sUserName.Length > 0 ? sPassword : null));
                if (hService == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The handle is only needed to confirm creation, so it is closed at once.
                CloseServiceHandle(hService);
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }
        }

        /// <summary>
        /// A name that is not installed makes OpenService fail, so uninstalling throws.
        /// </summary>
        public static void UnInstallService(string sName)
        {
            IntPtr hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                IntPtr hService = OpenService(hSCManager, sName, SERVICE_ALL_ACCESS);
                if (hService == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The inner finally closes the service handle before the outer one closes the
                // manager handle.
                try
                {
                    if (!DeleteService(hService))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }
        }

        public static bool IsServiceInstalled(string sName)
        {
            // If the manager cannot be opened, for example when access is denied, the service is
            // reported as not installed.
            IntPtr hSCManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (hSCManager == IntPtr.Zero)
                return false;

            IntPtr hService = OpenService(hSCManager, sName, SERVICE_QUERY_STATUS);
            if (hService != IntPtr.Zero)
                CloseServiceHandle(hService);

            CloseServiceHandle(hSCManager);
            // Compares the handle value kept from OpenService; the handle itself is already closed
            // and is not used again.
            return (hService != IntPtr.Zero);
        }
    }
}
