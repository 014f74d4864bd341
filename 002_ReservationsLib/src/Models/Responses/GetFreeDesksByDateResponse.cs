/*
 * Free-desk response; Desks starts as an empty list, not null, if the payload omits it.
 */
using ReservationsLib.Models.Domain;
using System.Collections.Generic;

namespace ReservationsLib.Models.Responses
{
    public class GetFreeDesksByDateResponse : AbstractResponse
    {
        public List<Desk> Desks { get; set; } = new List<Desk>();
    }
}
