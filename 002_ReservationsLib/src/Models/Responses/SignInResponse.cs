/*
 * Sign-in result with a secret key and email, which the proxy's sign-in calls return whole.
 */
namespace ReservationsLib.Models.Responses
{
    public class SignInResponse : AbstractResponse
    {
        public string SecretKey { get; set; }
        public string Email { get; set; }
    }
}
