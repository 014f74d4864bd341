/*
 * Declares a class with only an empty constructor; it keeps no state and has no methods.
 */
using Newtonsoft.Json;
using ReservationsLib;
using ReservationsLib.Exceptions;
using ReservationsLib.Models.Domain;
using ReservationsLib.Models.Settings;
using ReservationsLib.Repositories;

namespace Services.Utils
{
    public class HtmlMailBuilder
    {
        public HtmlMailBuilder()
        {

        }
    }
}
