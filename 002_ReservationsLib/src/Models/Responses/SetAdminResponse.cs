/*
 * Response to changing a user's admin flag, with a success flag.
 */
namespace ReservationsLib.Models.Responses
{
    public class SetAdminResponse : AbstractResponse
    {
        public bool IsSuccess { get; set; }
    }
}
