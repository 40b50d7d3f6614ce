/*
 * Calls ServiceStatusManager.SetServiceStatus with an unmanaged buffer as the status handle and
 * reads the ServiceStatus record back out of that buffer, checking that the state and wait hint
 * passed in are what gets written.
 */
using System.Runtime.InteropServices;
using CalvaRia.Windows;
using Xunit;

namespace CalvaRia.Tests
{
    /// <summary>Through advapi32's SetServiceStatus: on Linux the stand-in stubs/advapi32, which fills the record</summary>
    public class ServiceStatusManagerTests
    {
        [Fact]
        public void ReportsTheStateAndWaitHint()
        {
            // The buffer is sized from the marshalled layout of ServiceStatus so PtrToStructure
            // reads back exactly the fields that were written.
            var record = Marshal.AllocHGlobal(Marshal.SizeOf<ServiceStatus>());
            try
            {
                ServiceStatusManager.SetServiceStatus(record, ServiceState.SERVICE_START_PENDING, 5000);
                var status = Marshal.PtrToStructure<ServiceStatus>(record);
                Assert.Equal(ServiceState.SERVICE_START_PENDING, status.dwCurrentState);
                Assert.Equal(5000, status.dwWaitHint);

                // Omitting the wait hint must write 0, not leave the previous 5000 in place.
                ServiceStatusManager.SetServiceStatus(record, ServiceState.SERVICE_RUNNING);
                status = Marshal.PtrToStructure<ServiceStatus>(record);
                Assert.Equal(ServiceState.SERVICE_RUNNING, status.dwCurrentState);
                Assert.Equal(0, status.dwWaitHint);
            }
            finally
            {
                // Unmanaged memory is not collected, so it is freed even when an assertion fails.
                Marshal.FreeHGlobal(record);
            }
        }
    }
}
