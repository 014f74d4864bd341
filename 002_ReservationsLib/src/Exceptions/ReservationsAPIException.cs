/*
 * Exception that carries a numeric error code and message; the proxy raises it when a service
 * response reports failure.
 */
using System;

namespace ReservationsLib.Exceptions
{
    public class ReservationsAPIException : Exception
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        public ReservationsAPIException(int errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

    }
}
