/*
 * Reports a Windows service's state to the service control manager through the SetServiceStatus
 * API, filling in the current state and, when one is given, the wait hint.
 */
using System;
using System.Runtime.InteropServices;

namespace CalvaRia.Windows
{
    public static class ServiceStatusManager
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(
            IntPtr handle,
            ref ServiceStatus serviceStatus);

        public static void SetServiceStatus(IntPtr handle, ServiceState serviceState)
        {
            SetServiceStatus(handle, serviceState,null);
        }

        public static void SetServiceStatus(IntPtr handle, ServiceState serviceState, int? waitHint)
        {
            var serviceStatus = new ServiceStatus {dwCurrentState = serviceState};

            // Without a hint, dwWaitHint keeps its default of zero.
            if (waitHint != null)
                serviceStatus.dwWaitHint = (int) waitHint;

            SetServiceStatus(handle, ref serviceStatus);
        }
    }
}
