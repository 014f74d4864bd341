/*
 * User account: numeric ID, email address, and whether it has admin rights.
 */
namespace ReservationsLib.Models.Domain
{
    public class User
    {
        public bool IsAdmin { get; set; }
        public int ID { get; set; }
        public string Email { get; set; }
    }
}
