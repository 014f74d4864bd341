/*
 * Response carrying every user; Users has no default, so it stays null if omitted.
 */
using ReservationsLib.Models.Domain;
using System.Collections.Generic;

namespace ReservationsLib.Models.Responses
{
    public class GetAllUsersResponse : AbstractResponse
    {
        public List<User> Users { get; set; }
    }
}
