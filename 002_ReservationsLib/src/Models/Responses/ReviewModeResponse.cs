/*
 * Response telling whether review mode applies to a given platform and version.
 */
namespace ReservationsLib.Models.Responses
{
    public class ReviewModeResponse : AbstractResponse
    {
        public bool ReviewMode { get; set; }
    }
}
