// Stand-in for the mail server: a local SMTP sink (netDumbster) on 127.0.0.1 that prints each mail
// it receives with its attachments, and saves it as an .eml file in the given folder.
// Usage: MailSink [port, default 2525] [folder, default ./mails]
using System.Net;
using MimeKit;
using netDumbster.smtp;

int port = args.Length > 0 ? int.Parse(args[0]) : 2525;
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "mails");
Directory.CreateDirectory(folder);

using var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
server.MessageReceived += (_, e) =>
{
    var message = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(e.Message.Data)));
    string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".eml");
    File.WriteAllText(file, e.Message.Data);
    Console.WriteLine($"Mail to {message.To} from {message.From}: {message.Subject} (saved as {file})");
    Console.WriteLine(message.TextBody ?? message.HtmlBody);
    foreach (var attachment in message.Attachments.OfType<MimePart>())
    {
        using var content = new MemoryStream();
        attachment.Content.DecodeTo(content);
        Console.WriteLine($"Attachment {attachment.FileName} ({attachment.ContentType.MimeType}):");
        Console.WriteLine(System.Text.Encoding.UTF8.GetString(content.ToArray()));
    }
};
Console.WriteLine($"Mail sink listening on 127.0.0.1:{port}; press Ctrl+C to stop.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
