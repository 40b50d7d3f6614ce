namespace CalvaRia.Windows
{
    /// <summary>
    /// Windows service states (dwCurrentState of SERVICE_STATUS)
    /// </summary>
    public enum ServiceState
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
        SERVICE_CONTINUE_PENDING = 5,
        SERVICE_PAUSE_PENDING = 6,
        SERVICE_PAUSED = 7
    }
}
