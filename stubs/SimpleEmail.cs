// Stand-in for the AWSSDK.SimpleEmail package, which no package registry here serves. It holds
// only the types and members that the two ManagedBridge parts call. SendEmail really delivers
// the message through System.Net.Mail into a pickup folder: SES_PICKUP_DIRECTORY, or "mail"
// under the current directory when that is unset. Keys and region are taken and not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceClient : IDisposable
    {
        public AmazonSimpleEmailServiceClient(String awsAccessKeyId, String awsSecretAccessKey, RegionEndpoint region)
        {
        }

        public void SendEmail(SendEmailRequest request)
        {
            String folder = Environment.GetEnvironmentVariable("SES_PICKUP_DIRECTORY");
            if (String.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.CurrentDirectory, "mail");
            }
            Directory.CreateDirectory(folder);

            using (var mail = new MailMessage())
            using (var smtp = new SmtpClient())
            {
                mail.From = new MailAddress(request.Source);
                foreach (String address in request.Destination.ToAddresses)
                {
                    mail.To.Add(address);
                }
                mail.Subject = request.Message.Subject.Data;
                mail.Body = request.Message.Body.Text.Data;

                smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                smtp.PickupDirectoryLocation = folder;
                smtp.Send(mail);
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.SimpleEmail.Model
{
    public class Destination
    {
        public List<String> ToAddresses { get; set; }
    }

    public class Content
    {
        public Content(String data)
        {
            Data = data;
        }

        public String Data { get; set; }
    }

    public class Body
    {
        public Body(Content text)
        {
            Text = text;
        }

        public Content Text { get; set; }
    }

    public class Message
    {
        public Message(Content subject, Body body)
        {
            Subject = subject;
            Body = body;
        }

        public Content Subject { get; set; }
        public Body Body { get; set; }
    }

    public class SendEmailRequest
    {
        public String Source { get; set; }
        public Destination Destination { get; set; }
        public Message Message { get; set; }
    }
}
