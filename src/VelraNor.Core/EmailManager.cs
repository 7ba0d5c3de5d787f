/*
 * Sends a plain-text mail over SMTP with SSL and the configured credentials. It does nothing when
 * no recipient is set, and prints any send failure instead of throwing.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace VelraNor;

public class EmailManager
{
    public string Server { get; set; }
    public int Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string To { get; set; }
    public string From { get; set; }

    public EmailManager()
    {

    }

    public void SendEmail(string subject, string body)
    {
        if (To ?.Length > 0)
        {
            try
                {
                    using (var message = new MailMessage())
                    {
                        message.From = new MailAddress(From);
                        // MailAddressCollection.Add accepts a comma-separated list, so To may name
                        // several recipients.
                        message.To.Add(To);
                        message.Subject = subject;
                        message.Body = body;
                        using (var client = new SmtpClient(Server, Port))
                        {
                            client.Credentials = new NetworkCredential(Username, Password);
                            client.EnableSsl = true;
                            client.Send(message);
                        }
                    }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur lors de l'envoi de l'email : " + ex.Message);
            }
        }
    }
}
