using ReservationsLib.Models.Domain;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ReservationsLib.Utils
{
    public class CreateCSVFileUtils
    {
        /// <summary>
        /// Makes a CSV with a header line and one line per reservation, each ended by CRLF, as the
        /// content of a mail attachment with the given file name.
        /// </summary>
        public static MailAttachment CreateReservationsCSV(List<MailCSVReservationItem> reservations, string fileName)
        {
            var csv = new StringBuilder();
            csv.Append("Email,Time,Date,Desk,ZoneID,ZoneName\r\n");
            foreach (var item in reservations)
            {
                csv.Append(string.Join(",", item.Email, item.Time, item.Date, item.Desk, item.ZoneID, item.ZoneName) + "\r\n");
            }

            return new MailAttachment
            {
                Content = new MemoryStream(Encoding.UTF8.GetBytes(csv.ToString())),
                FileName = fileName,
                ContentType = "text/csv",
                Parametername = "charset",
                ParameterInfo = "utf-8"
            };
        }
    }
}
