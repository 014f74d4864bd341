/*
 * Response to creating a user, with a success flag beside the error fields.
 */
namespace ReservationsLib.Models.Responses
{
    public class CreateUserResponse :  AbstractResponse
    {
        public bool IsSuccess { get; set; }
    }
}
