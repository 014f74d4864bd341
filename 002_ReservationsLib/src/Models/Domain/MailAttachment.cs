/*
 * Attachment for IMailService.MailTo: a content stream with file name and content type, plus two
 * extra parameter strings.
 */
namespace ReservationsLib.Models.Domain
{
    public class MailAttachment
    {
        public System.IO.Stream Content { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public string Parametername { get; set; }
        public string ParameterInfo { get; set; }
    }
}
