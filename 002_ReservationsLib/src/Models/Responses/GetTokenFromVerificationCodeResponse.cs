/*
 * Carries the token that the proxy caches and attaches to later calls.
 */
namespace ReservationsLib.Models.Responses
{
    public class GetTokenFromVerificationCodeResponse : AbstractResponse
    {
        public string Token { get; set; }
    }
}
