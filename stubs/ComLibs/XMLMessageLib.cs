// Replacement of the gateway vendor's XMLMessageLib COM library: XMLMessageClass builds the
// gateway's XML message request (PrepareRequest) and posts it to URLPost (SendWithProgressDlg).
// The request format is this replacement's own; stubs/GatewayServer reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace XMLMessageLib
{
    public enum tReplyTo { rtDefault, rtMobilePhone, rtEmail }

    public enum tBodyType { btText, btHTMLText, btRTF }

    public enum tDeviceType { deviceSMS, deviceMMS, deviceFax, devicePhone, deviceTEMMess }

    // The add-in sends mtMessagePerRecipient and treats only Multiple and Broadcast as
    // first-recipient messages, so a message per recipient is a single message.
    public enum tMessageType { mtMessagePerRecipient, SingleMessage = mtMessagePerRecipient, MultipleMessages, BroadcastMessages }

    public class RecipientOwner
    {
        public string LoginName { get; set; }
        public string Password { get; set; }
    }

    public class Recipient
    {
        internal tDeviceType Type;
        internal string Value;

        public void SetTypeAndValue(tDeviceType type, string value)
        {
            Type = type;
            Value = value;
        }
    }

    public class Recipients
    {
        internal List<string[]> Items = new List<string[]>();

        public void Add(string value, tDeviceType type, string name)
        {
            Items.Add(new string[] { value, type.ToString(), name });
        }
    }

    public class Attachments
    {
        internal List<string[]> Items = new List<string[]>();

        public void Add(string file, string displayName, string mime)
        {
            Items.Add(new string[] { file, displayName, mime });
        }
    }

    public interface XMLMessage
    {
        tMessageType MessageType { get; set; }
        tReplyTo ReplyTo { get; set; }
        int ScheduleTime { get; set; }
        Attachments Attachments { get; }
        string URLPost { get; set; }
        string ClientType { get; set; }
        RecipientOwner RecipientOwner { get; }
        string UserName { get; set; }
        string Password { get; set; }
        string Subject { get; set; }
        string Body { get; set; }
        tBodyType BodyType { get; set; }
        Recipient RecipientFrom { get; }
        Recipients RecipientsTo { get; }
        Recipients RecipientsCC { get; }
        Recipients RecipientsBCC { get; }
        int SilentMode { get; set; }
        string Responce { get; }
        void PrepareRequest();
        void SendWithProgressDlg();
    }

    public class XMLMessageClass : XMLMessage
    {
        private string request;

        public tMessageType MessageType { get; set; }
        public tReplyTo ReplyTo { get; set; }
        // Seconds since 1970-01-01; 0 means send now.
        public int ScheduleTime { get; set; }
        public Attachments Attachments { get; } = new Attachments();
        public string URLPost { get; set; }
        public string ClientType { get; set; }
        public RecipientOwner RecipientOwner { get; } = new RecipientOwner();
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public tBodyType BodyType { get; set; }
        public Recipient RecipientFrom { get; } = new Recipient();
        public Recipients RecipientsTo { get; } = new Recipients();
        public Recipients RecipientsCC { get; } = new Recipients();
        public Recipients RecipientsBCC { get; } = new Recipients();
        public int SilentMode { get; set; }
        public string Responce { get; private set; }

        // Builds the request from everything set so far; attachment files are read here.
        public void PrepareRequest()
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("XMLMESSAGE_REQUEST");
                w.WriteStartElement("AUTH");
                w.WriteElementString("USER_NAME", UserName);
                w.WriteElementString("PASSWORD", Password);
                w.WriteElementString("OWNER_LOGIN", RecipientOwner.LoginName);
                w.WriteElementString("OWNER_PASSWORD", RecipientOwner.Password);
                w.WriteElementString("CLIENT_TYPE", ClientType);
                w.WriteEndElement();

                w.WriteStartElement("MESSAGE");
                w.WriteAttributeString("TYPE", ((int)MessageType).ToString());
                w.WriteAttributeString("BODY_TYPE", BodyType.ToString());
                w.WriteAttributeString("REPLY_TO", ReplyTo.ToString());
                w.WriteAttributeString("SCHEDULE", ScheduleTime.ToString());
                w.WriteElementString("SUBJECT", Subject);
                w.WriteElementString("BODY", Body);
                if (RecipientFrom.Value != null)
                {
                    w.WriteStartElement("FROM");
                    w.WriteAttributeString("DEVICE", RecipientFrom.Type.ToString());
                    w.WriteString(RecipientFrom.Value);
                    w.WriteEndElement();
                }
                w.WriteStartElement("RECIPIENTS");
                WriteRecipients(w, "TO", RecipientsTo);
                WriteRecipients(w, "CC", RecipientsCC);
                WriteRecipients(w, "BCC", RecipientsBCC);
                w.WriteEndElement();
                foreach (string[] a in Attachments.Items)
                {
                    w.WriteStartElement("ATTACHMENT");
                    w.WriteAttributeString("FILE", Path.GetFileName(a[0].Replace('\\', '/')));
                    w.WriteAttributeString("NAME", a[1]);
                    w.WriteAttributeString("MIME", a[2]);
                    w.WriteString(Convert.ToBase64String(File.ReadAllBytes(a[0])));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            request = sb.ToString();
        }

        private static void WriteRecipients(XmlWriter w, string kind, Recipients recipients)
        {
            foreach (string[] r in recipients.Items)
            {
                w.WriteStartElement(kind);
                w.WriteAttributeString("DEVICE", r[1]);
                w.WriteAttributeString("NAME", r[2]);
                w.WriteString(r[0]);
                w.WriteEndElement();
            }
        }

        // Posts the prepared request (UTF-8) to URLPost and keeps the gateway's answer in
        // Responce. A transport failure throws.
        public void SendWithProgressDlg()
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                Responce = client.UploadString(URLPost, request);
            }
        }
    }
}
