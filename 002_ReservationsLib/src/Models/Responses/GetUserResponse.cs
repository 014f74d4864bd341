/*
 * Carries one user; the proxy uses it for lookups by email and by ID.
 */
using ReservationsLib.Models.Domain;

namespace ReservationsLib.Models.Responses
{
    public class GetUserResponse : AbstractResponse
    {
        public User User { get; set; }
    }
}
