using ReservationsLib.Models.Domain;

namespace ReservationsLib.Utils
{
    /// <summary>
    /// Holds no state or members; constructing it has no effect.
    /// </summary>
    public class CreateCSVFileUtils
    {
        public CreateCSVFileUtils()
        {

        }
    }
}
