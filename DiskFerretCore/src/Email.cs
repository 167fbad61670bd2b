using System;
using System.Net.Mail;
using System.Xml;

namespace DiskFerretCore
{
    public class Email
    {
        /// <summary>
        /// Sends an HTML mail through the SMTP server, port and sender named under Email in the
        /// settings. Returns 0 when sent; otherwise logs the exception and returns 1.
        /// </summary>
        public int Send(string to, string subject, string body)
        {
            try
            {
                XmlNode settings = App.cfg.doc.DocumentElement["Email"];
                using (MailMessage message = new MailMessage(settings["From"].InnerText, to, subject, body))
                using (SmtpClient client = new SmtpClient(settings["SmtpServer"].InnerText, Convert.ToInt32(settings["SmtpPort"].InnerText)))
                {
                    message.IsBodyHtml = true;
                    client.Send(message);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return 1;
            }
        }
    }
}
