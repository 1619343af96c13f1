/*
 * Stops, starts and deletes a Windows service by name. Stopping and starting go through
 * ServiceController and wait up to a caller-given timeout for the target state. Deleting first
 * tries to stop the service, optionally deletes its dependents first, and then calls the Service
 * Control Manager API directly. Both native handles are closed in finally blocks. A service that
 * does not exist counts as already deleted.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace JalnoTec.Uninstaller
{
    public static class ServiceManager
    {
        // Windows Service Control Manager access rights
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint DELETE = 0x10000;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);


        /// <summary>
        /// A service that is already stopping is waited for first. One that is running, paused or
        /// changing state is asked to stop and then waited for. WaitForStatus throws a
        /// System.ServiceProcess.TimeoutException if Stopped is not reached within timeout. A
        /// stopped service is left alone.
        /// </summary>
        public static void EnsureStopped(string serviceName, TimeSpan timeout)
        {
            using var s = new ServiceController(serviceName);
            s.Refresh();

            if (s.Status == ServiceControllerStatus.StopPending)
                s.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

            if (s.Status is ServiceControllerStatus.Running
                         or ServiceControllerStatus.Paused
                         or ServiceControllerStatus.ContinuePending
                         or ServiceControllerStatus.StartPending)
            {
                try
                {
                    if (s.CanStop && s.Status != ServiceControllerStatus.Stopped)
                        s.Stop();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception w && w.NativeErrorCode == 1062)
                {
                    // ERROR_SERVICE_NOT_ACTIVE is expected if the service stopped while we are waiting to stop
                }

                s.Refresh();
                s.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        /// <summary>
        /// Errors from the stop attempt are ignored; only the native open and delete calls can
        /// throw, as Win32Exception. With removeDependentServices set, each dependent is deleted
        /// first, recursively and with the same flag. Dependents are ordered so that those with the
        /// most dependents of their own come first.
        /// </summary>
        public static void DeleteService(string serviceName, TimeSpan timeout, bool removeDependentServices = false)
        {
            // Try to stop the service first, but don't fail if we can't
            try
            {
                EnsureStopped(serviceName, timeout);
            }
            catch
            {
                // If we can't stop the service, we can still try to delete it
            }

            using (var s = new ServiceController(serviceName))
            {
                try
                {
                    // Reading Status serves only as a probe for existence. Error 1060
                    // (ERROR_SERVICE_DOES_NOT_EXIST) ends the method quietly.
                    _ = s.Status;
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception w && w.NativeErrorCode == 1060)
                {
                    // Service doesn't exist, nothing to delete
                    return;
                }

                if (removeDependentServices)
                {
                    foreach (var d in s.DependentServices.OrderByDescending(d => d.DependentServices.Length))
                        using (d)
                            DeleteService(d.ServiceName, timeout, true);
                }
            }

            // Full access to the manager database is requested. A failure here, for example when
            // running without administrator rights, surfaces as a Win32Exception carrying the last
            // error.
            IntPtr scmHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scmHandle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                // Only DELETE access is requested on the service itself, which is all
                // DeleteService needs.
                IntPtr serviceHandle = OpenService(scmHandle, serviceName, DELETE);
                if (serviceHandle == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 1060) // ERROR_SERVICE_DOES_NOT_EXIST
                        return;
                    throw new Win32Exception(error);
                }

                try
                {
                    // Windows marks the service for deletion and removes it once every open handle
                    // to it is closed. Both handles are released in finally blocks, the service
                    // handle first, on every path.
                    if (!DeleteService(serviceHandle))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error == 1072) // ERROR_SERVICE_MARKED_FOR_DELETE
                            return; // Service is already marked for deletion
                        throw new Win32Exception(error);
                    }
                }
                finally
                {
                    CloseServiceHandle(serviceHandle);
                }
            }
            finally
            {
                CloseServiceHandle(scmHandle);
            }
        }

        /// <summary>
        /// Mirrors EnsureStopped. A paused service that supports it is continued; a service in any
        /// other non-running, non-starting state is started, with args when any are given. A
        /// service that is already starting is only waited for, and a running one is left as it is.
        /// WaitForStatus throws if Running is not reached within timeout.
        /// </summary>
        public static void EnsureStarted(string serviceName, TimeSpan timeout, string[]? args = null)
        {
            using var s = new ServiceController(serviceName);
            s.Refresh();

            if (s.Status == ServiceControllerStatus.Paused && s.CanPauseAndContinue)
            {
                s.Continue();
                s.WaitForStatus(ServiceControllerStatus.Running, timeout);
                return;
            }

            if (s.Status != ServiceControllerStatus.Running)
            {
                // A service that is already starting is only waited for.
                if (s.Status != ServiceControllerStatus.StartPending)
                {
                    if (args is null || args.Length == 0)
                        s.Start();
                    else
                        s.Start(args);
                }

                s.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }
    }
}
