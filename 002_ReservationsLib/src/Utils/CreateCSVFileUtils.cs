using ReservationsLib.Models.Domain;
using ReservationsLib.Models.ViewModels;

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
