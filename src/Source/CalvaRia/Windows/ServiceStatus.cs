/*
 * Sequential layout keeps these seven 32-bit fields in the order of the native SERVICE_STATUS
 * record.
 */
using System.Runtime.InteropServices;

namespace CalvaRia.Windows
{
    /// <summary>
    /// Windows' SERVICE_STATUS record
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public int dwServiceType;
        /// <summary>
        /// ServiceState is int-backed, so this field keeps the native 32-bit size.
        /// </summary>
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }
}
