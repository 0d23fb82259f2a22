namespace Managed
{
    // VIX error code (VixError in vix.h), a 64-bit value returned by vixDiskLib and vixMntapi
    public enum VixError : ulong
    {
        /// <summary>
        /// Callers compare against VIX_OK; any other value means the call failed.
        /// </summary>
        VIX_OK = 0,
        VIX_E_FAIL = 1,
        VIX_E_INVALID_ARG = 3,
        VIX_E_FILE_NOT_FOUND = 4,
        VIX_E_FILE_READ_ONLY = 11,
    };
}
