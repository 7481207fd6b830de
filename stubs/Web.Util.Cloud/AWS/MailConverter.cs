// Stand-in for Web.Util.Cloud.AWS.MailConverter: turns a System.Net.Mail message into its raw MIME
// form, through MimeKit.
using System.IO;
using System.Net.Mail;
using MimeKit;

namespace Web.Util.Cloud.AWS
{
    public static class MailConverter
    {
        public static MemoryStream RawMessage(MailMessage message)
        {
            var stream = new MemoryStream();
            MimeMessage.CreateFromMailMessage(message).WriteTo(stream);
            stream.Position = 0;
            return stream;
        }
    }
}
