/*
 * Response telling whether a user is an admin, through the lower-case isAdmin field.
 */
namespace ReservationsLib.Models.Responses
{
    public class IsAdminResponse : AbstractResponse
    {
        public bool isAdmin { get; set; }
    }
}
