/*
 * Verification-check response: whether the account exists, whether it is verified, and a numeric
 * secret key.
 */
namespace ReservationsLib.Models.Responses
{
    public class CheckVerficationCodeResponse : AbstractResponse
    {
        public bool AccountExists { get; set; }
        public bool Verificated { get; set; }
        public int SecretKey { get; set; }
    }
}
