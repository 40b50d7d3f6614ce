/*
 * Stand-in for Windows' advapi32 SetServiceStatus, for Linux only; it is not Windows.
 * ServiceStatusManager's DllImport("advapi32.dll") loads it as advapi32.dll.so beside the program.
 * The handle it is given is the address of the service's status record: it copies the
 * SERVICE_STATUS it receives into that record and returns TRUE, so a caller can read back what
 * it reported.
 */
#include <string.h>

typedef struct {
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
} SERVICE_STATUS;

int SetServiceStatus(void *handle, const SERVICE_STATUS *status)
{
    memcpy(handle, status, sizeof *status);
    return 1;
}
