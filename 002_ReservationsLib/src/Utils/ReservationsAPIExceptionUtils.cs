/*
 * Walks an exception's inner-exception chain and returns the first ReservationsAPIException it
 * finds, or the innermost exception when there is none. Along the way, task-canceled messages are
 * replaced with one saying the server may be unresponsive.
 */
using ReservationsLib.Exceptions;
using System;

namespace ReservationsLib.Utils
{
    public class ReservationsAPIExceptionUtils
    {
        public static Exception UnpackException(Exception e)
        {
            var finished = false;

            while (!finished)
            {
                // Only inner exceptions are examined, so an exception passed in with no inner one
                // comes back unchanged, even when it contains a task-canceled message.
                if (e.InnerException != null)
                {
                    if (e.InnerException is ReservationsAPIException)
                    {
                        var apiException = e.InnerException as ReservationsAPIException;
                        e = apiException;
                        if (apiException.ErrorMessage.Contains("A task was canceled"))
                        {
                            apiException.ErrorMessage = "A task was canceled. Server may be unresponsive.";
                        }
                        finished = true;
                    }
                    else
                    {
                        e = e.InnerException;
                        if (e.Message.Contains("A task was canceled"))
                        {
                            // The replacement has no inner exception, so the loop ends on the next
                            // pass and returns it.
                            e = new Exception("A task was canceled. Server may be unresponsive.");
                        }
                    }
                }
                else
                {
                    finished = true;
                }
            }
            return e;
        }
    }
}
