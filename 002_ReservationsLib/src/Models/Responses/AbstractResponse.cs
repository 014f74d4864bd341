/*
 * Base for service responses; most proxy calls treat any nonzero ErrorCode as failure.
 */
namespace ReservationsLib.Models.Responses
{
    public abstract class AbstractResponse
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
