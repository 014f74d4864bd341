/*
 * Response to sending a verification code, with its success flag named IsSucces.
 */
namespace ReservationsLib.Models.Responses
{
    public class SendVerificationcodeResponse : AbstractResponse
    {
        public bool IsSucces { get; set; }
    }
}
