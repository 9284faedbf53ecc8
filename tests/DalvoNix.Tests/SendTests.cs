/*
 * Sends mail through Outlook's ItemSend path inside a Host and checks three results: what reaches
 * the gateway log, what the user is shown, and which folder the mail ends in. Gateway recipients
 * are written as Kind-number@domain addresses, and plain addresses sit beside them to show they
 * are left out. NewMail builds and displays each mail, Press queues answers to the prompts a send
 * raises, and a log offset taken just before Send isolates that send's traffic.
 */
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace DalvoNix.Tests
{
    /// <summary>Sending a mail through the gateway as Outlook raises ItemSend (jobs 26, 27).</summary>
    public class SendTests
    {
        static MailItem NewMail(Host host, string subject, params string[] to)
        {
            MailItem mail = (MailItem)host.App.CreateItem(OlItemType.olMailItem);
            mail.Display(false);
            foreach (string address in to)
                mail.Recipients.Add(address).Resolve();
            mail.Subject = subject;
            mail.Body = "Hello there";
            return mail;
        }

        /// <summary>
        /// Writes a file of the given size; the size is part of the name, so different sizes get
        /// different files.
        /// </summary>
        static string Attachment(int bytes)
        {
            string file = Path.Combine(Path.GetTempPath(), "photo" + bytes + ".jpg");
            File.WriteAllBytes(file, new byte[bytes]);
            return file;
        }

        [Fact]
        public void SendGoesToGatewayByDeviceAndSentCopyLosesSecurityAttachment()
        {
            using (Host host = new Host())
            {
                // The distribution list mixes a gateway SMS member with a plain address, so list
                // expansion is checked too.
                host.App.Session.AddDistList("Team", new[] { "Ann (SMS) <SMS-15550000003@sms.example.net>", "bob@example.com" });
                MailItem mail = NewMail(host, "Report", "SMS-15550000001@sms.example.net", "Fax-15550000002@sms.example.net", "Phone-15550000004@sms.example.net", "Team", "carol@example.com");
                Recipient cc = mail.Recipients.Add("MMS-15550000005@sms.example.net");
                cc.Resolve();
                // The type is set after Resolve, making this the mail's only CC recipient.
                cc.Type = (int)OlMailRecipientType.olCC;
                // "Yes" answers the prompt this send raises.
                host.Press("Yes");
                long log = Gateway.LogLength;
                ((_MailItem)mail).Send();
                string sent = Gateway.LogSince(log);
                // The part before the dash picks the device kind and the digits the number: Fax
                // goes as deviceFax, Phone as devicePhone, and the list member as deviceSMS.
                Assert.Contains("to: deviceSMS 15550000001", sent);
                Assert.Contains("to: deviceFax 15550000002", sent);
                Assert.Contains("to: deviceSMS 15550000003", sent);
                Assert.Contains("to: devicePhone 15550000004", sent);
                Assert.Contains("cc: deviceMMS 15550000005", sent);
                Assert.DoesNotContain("example.com", sent);
                Assert.Contains("subject: Report", sent);
                Assert.True(mail.Sent);
                // Picks the newest TMSecurity.tms across the temp subfolders by last write time;
                // Last throws if none exists.
                FileInfo security = new DirectoryInfo(Path.GetTempPath()).GetDirectories().Select(d => new FileInfo(Path.Combine(d.FullName, "TMSecurity.tms"))).Where(f => f.Exists).OrderBy(f => f.LastWriteTimeUtc).Last();
                Assert.Contains("Subject: Report", File.ReadAllText(security.FullName));
                // The sent copy has no attachments, so the security file is not kept with it.
                Assert.Equal(0, mail.Attachments.Count);
                // After sending, the mail sits in Sent Items.
                Assert.Same(host.App.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail), mail.Parent);
            }
        }

        [Fact]
        public void MailWithoutGatewayRecipientGoesOutUntouched()
        {
            // Without a gateway recipient no password is asked, nothing is logged and nothing is
            // shown.
            using (Host host = new Host(password: null))
            {
                MailItem mail = NewMail(host, "Lunch", "carol@example.com");
                long log = Gateway.LogLength;
                ((_MailItem)mail).Send();
                Assert.True(mail.Sent);
                Assert.Equal(log, Gateway.LogLength);
                Assert.Empty(host.Shown);
            }
        }

        [Theory]
        [InlineData(1000, "SMS-15550000001@sms.example.net")]
        [InlineData(0, "SMS-15550000001@sms.example.net", "MMS-15550000002@sms.example.net")]
        public void PolicyPromptAnsweredNoKeepsMailUnsent(int attachment, params string[] to)
        {
            // "No" answers the single policy prompt. The rows are one SMS recipient with a
            // 1000-byte attachment, or an SMS and an MMS recipient without one.
            using (Host host = new Host().Press("No"))
            {
                MailItem mail = NewMail(host, "Policy", to);
                if (attachment > 0)
                    mail.Attachments.Add(Attachment(attachment), OlAttachmentType.olByValue, 1, "photo.jpg");
                long log = Gateway.LogLength;
                ((_MailItem)mail).Send();
                Assert.False(mail.Sent);
                Assert.Equal(log, Gateway.LogLength);
                Assert.Single(host.Shown);
            }
        }

        [Fact]
        public void AttachmentOverTheIniLimitIsRefused()
        {
            using (Host host = new Host().Press("OK"))
            {
                MailItem mail = NewMail(host, "Big", "MMS-15550000002@sms.example.net");
                // 600000 bytes exceeds the 512000 limit that the refusal message quotes.
                mail.Attachments.Add(Attachment(600000), OlAttachmentType.olByValue, 1, "photo.jpg");
                ((_MailItem)mail).Send();
                Assert.False(mail.Sent);
                Assert.Contains("512000", host.Shown.Single());
            }
        }

        /// <summary>A multimedia part the composer cannot read stops the send: the user is told and
        /// the mail keeps it.</summary>
        [Fact]
        public void UnreadableMultimediaIsShownAndMailKeepsIt()
        {
            // "Yes" answers the send prompt and "OK" the error message that follows.
            using (Host host = new Host().Press("Yes").Press("OK"))
            {
                MailItem mail = NewMail(host, "Slides", "MMS-15550000002@sms.example.net");
                string broken = Path.Combine(Path.GetTempPath(), "Multimedia.tmmms");
                File.WriteAllText(broken, "not a composition");
                mail.Attachments.Add(broken, OlAttachmentType.olByValue, 1, "Multimedia.tmmms");
                long log = Gateway.LogLength;
                ((_MailItem)mail).Send();
                Assert.False(mail.Sent);
                Assert.Equal(log, Gateway.LogLength);
                // The unreadable part stays on the mail as its only attachment.
                Assert.Equal("Multimedia.tmmms", mail.Attachments.Cast<Attachment>().Single().FileName);
                Assert.Contains("Error sending message", host.Shown.Last());
            }
        }

        [Fact]
        public void GatewayRefusalIsShownAndMailStaysUnsent()
        {
            // The ini entry sets SMTPDisabled to 1 in DalvoNix.ini, and the broke account is
            // refused for credit, with the status written to the Files log.
            using (Files.Ini("TeleMessage", "SMTPDisabled", "1", "DalvoNix.ini"))
            using (Host host = new Host("broke").Press("Yes").Press("OK"))
            {
                MailItem mail = NewMail(host, "Credit", "SMS-15550000001@sms.example.net");
                long log = Files.LogLength;
                ((_MailItem)mail).Send();
                Assert.Contains("STATUS_NOT_ENOUGH_CREDIT", Files.LogSince(log));
                Assert.Contains("Not enough credit", host.Shown.Last());
                Assert.False(mail.Sent);
                // The refused mail stays in Drafts.
                Assert.Same(host.App.Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts), mail.Parent);
            }
        }

        [Fact]
        public void WrongPasswordKeepsMailUnsent()
        {
            // OK dismisses "Invalid password" and Cancel closes the login dialog. The last OK
            // answers the third message, which says nothing is sent until login.
            using (Host host = new Host(password: "wrong").Press("OK").Press("Cancel").Press("OK"))
            {
                MailItem mail = NewMail(host, "Refused", "SMS-15550000001@sms.example.net");
                ((_MailItem)mail).Send();
                Assert.False(mail.Sent);
                Assert.Contains("Invalid password", host.Shown[0]);
                Assert.Contains("until you log in", host.Shown[2]);
            }
        }
    }
}
