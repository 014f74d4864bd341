/*
 * Request body for creating a user from an email and an admin flag.
 */
namespace ReservationsLib.Models.Requests
{
    public class CreateUserRequest
    {
        public string Email { get; set; }
        public bool IsAdmin { get; set; }
    }
}
