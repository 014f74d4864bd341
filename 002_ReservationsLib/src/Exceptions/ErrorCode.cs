namespace ReservationsLib.Exceptions
{
    /// <summary>
    /// Error codes that the proxies put into a ReservationsAPIException themselves, for failures
    /// that never reach the server's own ErrorCode.
    /// </summary>
    public static class ErrorCode
    {
        public const int _0170_GET_FAILED = 170;
        public const int _0180_GET_FAILED = 180;
    }
}
