/*
 * Export response; the proxy checks only ErrorCode, not IsSuccess.
 */
namespace ReservationsLib.Models.Responses
{
    public class ExportReservationsResponse : AbstractResponse
    { 
        public bool IsSuccess { get; set; }
    }
}
