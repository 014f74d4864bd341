/*
 * Response to a logout, with a success flag beside the error fields.
 */
namespace ReservationsLib.Models.Responses
{
    public class LogOutResponse : AbstractResponse
    {
        public bool IsSucceed { get; set; }
    }
}
