/*
 * Response to deleting a user; the proxy's LogOut also reads its reply as this type.
 */
namespace ReservationsLib.Models.Responses
{
    public class DeleteUserByEmailResponse : AbstractResponse
    {
        public bool IsSuccess { get; set; }
    }
}
