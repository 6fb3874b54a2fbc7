/*
 * Builds one plain-text email from settings under "EmailSettings" (server, port, credentials, SSL
 * flag, sender) and sends it synchronously over SMTP, optionally with a spreadsheet attachment.
 * Any exception, including a setting that fails to parse, is logged and swallowed, so the caller
 * gets no signal that sending failed.
 */
using System;
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace GarlaVia.Helpers
{
    public static class EmailHelper
    {
        /// <summary>
        /// The attachment is added only when both the stream and a non-empty name are given; the
        /// stream is not rewound here, so the caller must leave it positioned at the bytes to send.
        /// </summary>
        public static void SendEmail(IConfiguration configuration, string subject, string body, MemoryStream attachmentStream = null,string attachmentName = null, string emailRecipient = null)
        {
            try
            {
                // int.Parse and bool.Parse throw on a missing or malformed setting, which lands in
                // the catch below, and nothing is sent.
                using var smtpClient = new SmtpClient(configuration["EmailSettings:SmtpServer"])
                {
                    Port = int.Parse(configuration["EmailSettings:SmtpPort"]),
                    UseDefaultCredentials = bool.Parse(configuration["EmailSettings:UseDefaultCredentials"]),
                    Credentials = new NetworkCredential(
                        configuration["EmailSettings:SmtpUser"],
                        configuration["EmailSettings:SmtpPassword"]
                    ),
                    EnableSsl = bool.Parse(configuration["EmailSettings:EnableSsl"])
                };

                using var mailMessage = new MailMessage
                {
                    From = new MailAddress(configuration["EmailSettings:SenderMail"]),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = false
                };

                // Recipients come from the caller's one configuration string; MailAddressCollection.Add
                // accepts several addresses separated by commas, and a missing string throws below.
                mailMessage.To.Add(emailRecipient);

                if (attachmentStream != null && !string.IsNullOrEmpty(attachmentName))
                {
                    // The content type is always the xlsx spreadsheet type, whatever extension
                    // attachmentName carries.
                    var attachment = new Attachment(attachmentStream, attachmentName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
                    mailMessage.Attachments.Add(attachment);
                }

                smtpClient.Send(mailMessage);
            }
            catch (Exception ex)
            {
                Logger.Error("An error occurred while sending the email.", ex, "SendEmail", @"C:\Users\velsarix\Source\Repos\LordaLio\Reporting\EmailHelper.cs");
            }
        }
    }
}
