/*
 * Sends one Outlook mail item through an XML-over-HTTP messaging gateway and, depending on
 * settings, onward through Outlook's own SMTP sending. Send drives the whole path: it fills the
 * XML message's body and credentials, filters gateway recipients off the mail item, adds them or a
 * single broadcast target to the XML message, and copies attachments through a temp folder. It
 * then posts the request and parses the XML reply into a TMResponse, which SearchForErrors turns
 * into the shared Sent flag and LastError text. Afterwards it may attach a security file, submit
 * the mail item, and delete it once no recipients remain. Sent, LastError, response, TMRecipients
 * and DeviceTypeToSearchFor are instance state shared between these steps, so the order of calls
 * inside Send matters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using TM.LoggerClass;
using TM.Config;
using TM.WebAccess;

using OutLook = Microsoft.Office.Interop.Outlook;



namespace DalvoNix
{
    /// <summary>
    /// Wraps one Outlook mail item and one XML message built from it; the fields below are filled
    /// while Send runs and read by its helper methods.
    /// </summary>
    class TMSender
    {
        /// <summary>
        /// Declares the urlmon MIME sniffing entry point; SizeParamIndex = 3 tells the marshaler
        /// that cbSize, the fourth argument, holds the length of pBuffer.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        private static extern Int32 FindMimeFromData(
              IntPtr pBC,
              [MarshalAs(UnmanagedType.LPWStr)] string pwzUrl,
              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)] byte[] pBuffer,
              Int32 cbSize,
              [MarshalAs(UnmanagedType.LPWStr)] string pwzMimeProposed,
              Int32 dwMimeFlags,
              out IntPtr ppwzMimeOut,
              Int32 dwReserved);

        /// <summary>
        /// Holds the latest parsed gateway reply; it is null when XML sending is turned off, and
        /// AddSecurityAttachment then passes "0" as the message ID.
        /// </summary>
        protected TMResponse response;
        /// <summary>
        /// Only ever appended to, so the descriptions of several failed replies on the same
        /// instance run together with no separator, for example "A" then "B" gives "AB".
        /// </summary>
        private string LastError = "";

        private DirectoryInfo tempdir;
        private XMLMessageLib.XMLMessageClass _Message;
        private IWebTransactionFromDotNet _senderObj;
        /// <summary>
        /// Final outcome flag, set by SearchForErrors or the transaction error handler, then
        /// possibly reset to false in Send when recipients remain on the mail item.
        /// </summary>
        protected bool Sent;
        /// <summary>
        /// Device prefix read by the FindAll predicate IsTMRecipientOfASpecificDevice, so it must
        /// be assigned before each FindAll call.
        /// </summary>
        private string DeviceTypeToSearchFor = "";

        private OutLook.MailItem mymailitem;
        /// <summary>
        /// Filled by FilterRecipients during Send and read later by FillRecipientLines to build the
        /// To, CC and BCC lines of the security attachment.
        /// </summary>
        internal List<OutLook.Recipient> TMRecipients;
        /// <summary>
        /// Defaults to true, so transaction errors and refused replies show a message box unless
        /// ShowGUIOnError is turned off.
        /// </summary>
        private bool _MakeNoise = true;
        private bool _ShowGUIOnSuccess;
        /// <summary>
        /// Parses the gateway's XML reply into a status code, a description and, when present, a
        /// message ID and key.
        /// </summary>
        internal class TMResponse
        {
            /// <summary>
            /// Only 100 counts as success in SearchForErrors; the 3xx values are account or message
            /// refusals, and 400 and 401 are general and validation errors.
            /// </summary>
            public enum ResponseStatusEnum : int
            {
                STATUS_MSG_ACCEPTED = 100,
                STATUS_USER_DOESNT_EXIST = 300,
                STATUS_INVALID_PASSWORD = 301,
                STATUS_COUNTRY_NOT_SUPPORTED = 302,
                STATUS_MESSAGE_DEVICE_LIMIT_EXCEEDED =303,
                STATUS_MESSAGE_LIMIT_REACHED = 304,
                STATUS_NOT_ENOUGH_CREDIT = 305,
                STATUS_QUOTA_LIMIT_REACHED = 306,
                STATUS_USER_CANNOT_FORWARD = 307,
                STATUS_USER_CANCELED = 308,
                STATUS_USER_SUSPENDED = 309,
                STATUS_MESSAGE_MUST_CONTAIN_AT_LEAST_ONE_DESTINATION = 310,
                STATUS_MESSAGES_INDEXES_NOT_SEQUENTIAL = 311,
                STATUS_GENERAL_ERROR = 400,
                STATUS_XML_VALIDATION_ERROR = 401
            }
            private XmlDocument xml;
            private ResponseStatusEnum _responsestatus;
            private string _responsedesc;
            private string _messageid, _messagekey;

            public ResponseStatusEnum ResponseStatus
            {
                get { return _responsestatus; }
            }

            public string ResponseDescription
            {
                get { return _responsedesc; }
            }

            public string MessageID
            {
                get { return _messageid; }
            }
            public string MessageKey
            {
                get { return _messagekey; }
            }


            /// <summary>
            /// Never throws: LoadXml failures and missing required nodes are caught. Fields after
            /// the failing step stay unset; for example, a reply with status 100 but no
            /// RESPONSE_STATUS_DESC keeps status 100 and gets the description "Strange xml".
            /// </summary>
            public TMResponse(string xmlstring)
            {
                xml = new XmlDocument();
                
                try
                {
                    xml.LoadXml(xmlstring);
                    // The XPath is absolute, so the reply must have exactly this root and nesting
                    // or the status node is not found.
                    XmlNode statnode = xml.SelectSingleNode("/TELEMESSAGE/TELEMESSAGE_CONTENT/RESPONSE/RESPONSE_STATUS");
                    if (statnode == null)
                        throw new Exception("Strange xml");
                    // The status is parsed as Int64 and then narrowed to the enum. A value not in
                    // the enum reaches the default branch of SearchForErrors. If parsing or a
                    // required node fails, the catch keeps the error as the description and the
                    // status stays 0, which is also the default branch, where the send fails.
                    _responsestatus = (ResponseStatusEnum)(int)Int64.Parse(statnode.InnerText);

                    XmlNode statdescnode = xml.SelectSingleNode("/TELEMESSAGE/TELEMESSAGE_CONTENT/RESPONSE/RESPONSE_STATUS_DESC");
                    if (statdescnode == null)
                        throw new Exception("Strange xml");
                    _responsedesc = statdescnode.InnerText;

                    XmlNode messageIDnode = xml.SelectSingleNode("/TELEMESSAGE/TELEMESSAGE_CONTENT/RESPONSE/MESSAGE_ID");
                    if (messageIDnode != null) //For validation errors there won't be any message id
                        _messageid = messageIDnode.InnerText;

                    XmlNode messageKeynode = xml.SelectSingleNode("/TELEMESSAGE/TELEMESSAGE_CONTENT/RESPONSE/MESSAGE_KEY");
                    if (messageKeynode != null) //For validation errors there won't be any message id
                        _messagekey = messageKeynode.InnerText;
                }
                catch (Exception ex)
                {
                    _responsedesc = ex.Message;
                }
            }

        }

        /// <summary>
        /// Only logs; every usable instance comes from the public constructor, which wires the
        /// transaction events.
        /// </summary>
        private TMSender()
        {
            LoggerObj.debug("TMSender created");

        }

        public TMResponse Response
        {
            get { return response; }
        }

        /// <summary>
        /// Each call adds another pair of handlers, so it must run only once per sender object or
        /// every reply would be handled more than once.
        /// </summary>
        private void SetSenderEvents()
        {
            _senderObj.Completed += new IWebTransactionCompletedEvent(_senderObj_Completed);
            _senderObj.Error += new IWebTransactionErrorEvent(_senderObj_Error);
        }

        /// <summary>
        /// Marks the send as failed without touching LastError, so HandleResponse's refusal message
        /// is not shown for transport errors.
        /// </summary>
        void _senderObj_Error(IWebTransactionFromDotNet sender, Exception ex)
        {
            if (ShowGUIOnError)
                MessageBox.Show("Error sending message.\nDetails : \n" + ex.Message + "\n" + (ex.InnerException != null ? ex.InnerException.Message : ""));
            Sent = false;
        }

        /// <summary>
        /// Routes the finished transaction's raw reply text into the same handling that Send uses
        /// for its synchronous reply.
        /// </summary>
        void _senderObj_Completed(IWebTransactionFromDotNet sender)
        {
            HandleResponse(sender.Response);
        }

        /// <summary>
        /// ProcessResponse runs first so Sent reflects this reply before either dialog is chosen;
        /// since Sent is either true or false, at most one of the two boxes appears.
        /// </summary>
        private void HandleResponse(string Response)
        {
            ProcessResponse(Response);
            if (!Sent && ShowGUIOnError)
                MessageBox.Show("Error sending SMS message.\nDetails:\n" + LastError);
            if (Sent && ShowGUIOnSuccess)
                MessageBox.Show("Message was sent successfully" );
        }

        /// <summary>
        /// Replaces any earlier parsed reply, so Response always refers to the most recent one.
        /// </summary>
        private void ProcessResponse(string Response)
        {
            response = new TMResponse(Response);
            SearchForErrors(response);
        }

        /// <summary>
        /// Every listed refusal code and every unknown value end the same way, with Sent false and
        /// the description appended to LastError; they differ only in the log text.
        /// </summary>
        private void SearchForErrors(TMResponse response)
        {
            switch (response.ResponseStatus)
            {
                case TMResponse.ResponseStatusEnum.STATUS_MSG_ACCEPTED:
                    Sent = true;
                    break;
                case TMResponse.ResponseStatusEnum.STATUS_USER_DOESNT_EXIST:
                case TMResponse.ResponseStatusEnum.STATUS_INVALID_PASSWORD:
                case TMResponse.ResponseStatusEnum.STATUS_COUNTRY_NOT_SUPPORTED:
                case TMResponse.ResponseStatusEnum.STATUS_MESSAGE_DEVICE_LIMIT_EXCEEDED:
                case TMResponse.ResponseStatusEnum.STATUS_MESSAGE_LIMIT_REACHED:
                case TMResponse.ResponseStatusEnum.STATUS_NOT_ENOUGH_CREDIT:
                case TMResponse.ResponseStatusEnum.STATUS_QUOTA_LIMIT_REACHED:
                case TMResponse.ResponseStatusEnum.STATUS_USER_CANNOT_FORWARD:
                case TMResponse.ResponseStatusEnum.STATUS_USER_CANCELED:
                case TMResponse.ResponseStatusEnum.STATUS_USER_SUSPENDED:
                case TMResponse.ResponseStatusEnum.STATUS_MESSAGE_MUST_CONTAIN_AT_LEAST_ONE_DESTINATION:
                case TMResponse.ResponseStatusEnum.STATUS_MESSAGES_INDEXES_NOT_SEQUENTIAL:
                case TMResponse.ResponseStatusEnum.STATUS_GENERAL_ERROR:
                case TMResponse.ResponseStatusEnum.STATUS_XML_VALIDATION_ERROR:
                    Sent = false;
                    LastError += response.ResponseDescription;
                    LoggerObj.error("Message sending failed with response status: " + response.ResponseStatus.ToString() + " Description: " + response.ResponseDescription);
                    break;
                default:
                    Sent = false;
                    LastError += response.ResponseDescription;
                    LoggerObj.error("Unknown response from server: " + response.ResponseStatus.ToString() + " Description: " + response.ResponseDescription);
                    break;
            }

        }
        /// <summary>
        /// The transaction object is stored and its events wired before the message fields are set,
        /// and _Message must exist before the XMLMessage property is used. ScheduleTime starts at 0
        /// until SetScheduleTime changes it.
        /// </summary>
        public TMSender(IWebTransactionFromDotNet HowToSend, OutLook.MailItem myMailItem, XMLMessageLib.tMessageType MessageType, XMLMessageLib.tReplyTo Reply2, DirectoryInfo TempDir)
        {
            _senderObj = HowToSend;
            _Message = new XMLMessageLib.XMLMessageClass();
            mymailitem = myMailItem;
            SetSenderEvents();
            XMLMessage.MessageType = MessageType;
            XMLMessage.ReplyTo = Reply2;
            tempdir = TempDir;
            XMLMessage.ScheduleTime = 0;
        }

        /// <summary>
        /// Returns the same object as _Message, seen through the XMLMessage interface type.
        /// </summary>
        public XMLMessageLib.XMLMessage XMLMessage
        {
            get { return _Message; }
        }

        /// <summary>
        /// Lets a TMSender be passed where an XMLMessageClass is expected; converting a null sender
        /// throws NullReferenceException when _Message is read.
        /// </summary>
        public static implicit operator XMLMessageLib.XMLMessageClass(TMSender x)
        {
            return x._Message;
        }
        /// <summary>
        /// Throws FileNotFoundException when the saved copy is missing, for example after a failed
        /// SaveAsFile. The MIME type is always application/octet-stream, whatever the file holds.
        /// </summary>
        public void AddAttachMent(String FileName, String DisplayName)
        {
            if (!File.Exists(FileName))  
                throw new FileNotFoundException("Error attaching file", FileName);
            LoggerObj.debug("[AddAttachMent]: Found file");
            string sOut = "application/octet-stream";
            LoggerObj.debug("[AddAttachMent]: Set MIME_Type to application/octet-stream");
            XMLMessage.Attachments.Add(FileName, DisplayName, sOut);



        }

        /// <summary>
        /// Copies the user name and password from the settings into both the recipient owner and
        /// the message itself. A null or empty subject or body becomes "", anything else is
        /// trimmed. The sender address is set only when SendEmailInXMLMessage is on.
        /// </summary>
        public void FillUpXMLMessageBodyAndAuth(String subject, String body, XMLMessageLib.tBodyType bodytype)
        {
            XMLMessage.URLPost = Globals.GeneralSettings.XmlMessagePostUrl;
            XMLMessage.ClientType = "OUTLOOK.EXE";
            XMLMessage.RecipientOwner.LoginName = Globals.GeneralSettings.UserName;
            XMLMessage.RecipientOwner.Password = Globals.GeneralSettings.Password;
            XMLMessage.UserName = Globals.GeneralSettings.UserName;
            XMLMessage.Password = Globals.GeneralSettings.Password;
            XMLMessage.Subject = (!String.IsNullOrEmpty(subject)) ? subject.Trim() : "";
            XMLMessage.Body = (!String.IsNullOrEmpty(body)) ? body.Trim() : "";
            XMLMessage.BodyType = bodytype;
            if (Globals.GeneralSettings.SendEmailInXMLMessage)
                XMLMessage.RecipientFrom.SetTypeAndValue(XMLMessageLib.tDeviceType.deviceTEMMess, Globals.GeneralSettings.CurrAccountMailAddress);

        }
        /// <summary>
        /// Maps Outlook's body format to the message body type; any other format, such as an
        /// unspecified one, throws. Send calls this first and outside its try, so such an exception
        /// leaves Send before anything is sent.
        /// </summary>
        public void FillUpXMLMessageBodyAndAuth(OutLook.MailItem mailitem)
        {
            XMLMessageLib.tBodyType bt;
            switch (mailitem.BodyFormat)
            {
                case OutLook.OlBodyFormat.olFormatHTML:
                    bt = XMLMessageLib.tBodyType.btHTMLText;
                    break;
                case OutLook.OlBodyFormat.olFormatPlain:
                    bt = XMLMessageLib.tBodyType.btText;
                    break;
                case OutLook.OlBodyFormat.olFormatRichText:
                    bt = XMLMessageLib.tBodyType.btRTF;
                    break;
                default:
                    throw new Exception("Message type unknown");
            }
            FillUpXMLMessageBodyAndAuth(mailitem.Subject, mailitem.Body, bt);
        }

        /// <summary>
        /// FindAll predicate over recipients that throws on non-Recipient objects. With a prefix of
        /// "sms", an address "sms-5551234@gw" matches the first test, and a name such as "sms-Ann"
        /// ending with the configured SMTP server suffix matches the second.
        /// </summary>
        private bool IsTMRecipientOfASpecificDevice(object obj)
        {
            OutLook.Recipient recp = obj as OutLook.Recipient;
            if (recp == null)
                throw new Exception("Got wrong type");

            if (recp.Address.StartsWith(DeviceTypeToSearchFor))
                return true;

            if (recp.Name.StartsWith(DeviceTypeToSearchFor + "-") &&
                recp.Name.EndsWith(Globals.GeneralSettings.TeleMessageSMTPServer))
                return true;

            return false;


        }
        /// <summary>
        /// Reads the device prefix from the ini file; a device without a case returns "", and the
        /// caller skips devices whose prefix is empty.
        /// </summary>
        private string ResolveDeviceToDeviceName(XMLMessageLib.tDeviceType type)
        {
            switch (type)
            {

                case XMLMessageLib.tDeviceType.deviceSMS:
                    return Globals.ini.get_IniString("TeleMessage", "PrefSMS");
                case XMLMessageLib.tDeviceType.deviceFax:
                    return Globals.ini.get_IniString("TeleMessage", "PrefFax");
                case XMLMessageLib.tDeviceType.deviceMMS:
                    return Globals.ini.get_IniString("TeleMessage", "PrefMMS");
                case XMLMessageLib.tDeviceType.devicePhone:
                    return Globals.ini.get_IniString("TeleMessage", "PrefPhone");
                default:
                    return (""); //This is an internal email
            }
        }

        /// <summary>
        /// Tries SMS, MMS, Fax and Phone in that order. A recipient matching several prefixes is
        /// added once per matching device, and a recipient whose type is not To, CC or BCC is
        /// skipped.
        /// </summary>
        public void FillUpXMLMessageRecipients(List<OutLook.Recipient> Recipients)
        {
            string PhoneNumber, RecipientName;
            OutLook.OlMailRecipientType rt;

            foreach (XMLMessageLib.tDeviceType TmDevice in new XMLMessageLib.tDeviceType[] 
                { XMLMessageLib.tDeviceType.deviceSMS, XMLMessageLib.tDeviceType.deviceMMS, XMLMessageLib.tDeviceType.deviceFax, XMLMessageLib.tDeviceType.devicePhone })
            {
               

                // The assignment inside the condition is what gives the predicate its prefix for
                // this pass of the loop.
                if (!(DeviceTypeToSearchFor = ResolveDeviceToDeviceName(TmDevice)).Equals(""))
                {
                    // This local list is separate from the TMRecipients field, which keeps the
                    // full filtered list for the security attachment.
                    List<OutLook.Recipient> TMRecipients = Recipients.FindAll(IsTMRecipientOfASpecificDevice);
                                     
                    
                    foreach (OutLook.Recipient recp in TMRecipients)
                    {
                        PhoneNumber = GetPhoneNumberFromRecipient(recp);
                        RecipientName = recp.Name;
                        rt = (OutLook.OlMailRecipientType)recp.Type;
                        switch (rt)
                        {
                            case OutLook.OlMailRecipientType.olTo:
                                XMLMessage.RecipientsTo.Add(PhoneNumber, TmDevice, RecipientName);
                                break;
                            case OutLook.OlMailRecipientType.olCC:
                                XMLMessage.RecipientsCC.Add(PhoneNumber, TmDevice, RecipientName);
                                break;
                            case OutLook.OlMailRecipientType.olBCC:
                                XMLMessage.RecipientsBCC.Add(PhoneNumber, TmDevice, RecipientName);
                                break;
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Takes the text between the first '-' and the first '@'. For "sms-5551234@gw", '-' is at
        /// 3 and '@' at 11, so Substring(4, 7) gives "5551234". With no '-' it returns everything
        /// before '@'; with no '@' the length is negative and Substring throws.
        /// </summary>
        private string GetPhoneNumberFromRecipient(OutLook.Recipient recp)
        {
            return recp.Address.Substring(recp.Address.IndexOf('-') + 1, recp.Address.IndexOf('@') - recp.Address.IndexOf('-') - 1);

        }

        /// <summary>
        /// Returns true only when the gateway accepted the message and SMTP is disabled; with SMTP
        /// enabled the result is always false. An exception while posting is shown in a box and
        /// leaves Sent as it was.
        /// </summary>
        public bool Send()
        {
            FillUpXMLMessageBodyAndAuth(MailItem);

            //Remove not-suported-by-TeleMessage mlms/External mail recipients
            //All the valid ones are sent to telemessage server at once to prevent 
            //multiple bills. The SMTP server will call TM only to deliver the mails retrived from email server.
            TMRecipients=FilterRecipients();

            // For broadcast and multiple messages, the first recipient still on the mail item (COM
            // collections are 1-based) becomes the one email-type target, and the per-device
            // recipients are not added.
            if (XMLMessage.MessageType != XMLMessageLib.tMessageType.SingleMessage)
            {
                OutLook.Recipient bcc = MailItem.Recipients[1];
                TMRecipients.Add(bcc);
                // the bcc may have changed from "TM_.."
                XMLMessage.RecipientsTo.Add(bcc.Address, XMLMessageLib.tDeviceType.deviceTEMMess, bcc.Name);
            }
            else
                FillUpXMLMessageRecipients(TMRecipients);

            // Attachments are saved and added before PrepareRequest so they are part of the built
            // request.
            FillUpXMLMessageAttachments(MailItem, tempdir);
            try
            {
                XMLMessage.PrepareRequest();
                if (!Globals.GeneralSettings.XMLDisabled)
                {
                    XMLMessage.SilentMode = 1;
                    XMLMessage.SendWithProgressDlg();
                    // The reply is handled right away, as the transaction's Completed would, so
                    // that a refusal is shown and Response and its MessageID are ready for the
                    // security attachment.
                    HandleResponse(XMLMessage.Responce);
                }
                else
                {
                    // Leaves Sent untouched, so with XML disabled the outcome comes from earlier
                    // state and the recipient check below.
                    response = null;
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Error sending message to server via HTTP(S)\nDetails:\n" + ex.Message);
            }
            // The if governs only the try/catch that follows; SendSMTP runs whether or not SMTP is
            // disabled.
            if (!Globals.GeneralSettings.SMTPDisabled)
            try
            {
                AddSecurityAttachment();
            }
            catch (Exception ex)
            {
                LoggerObj.error("Error adding" + Globals.GeneralSettings.Distribution + "Security attachment.\nDetails:\n" + ex.Message);
            }
            
            SendSMTP();
            // Recipients.Count is checked after SendSMTP. When the mail has no recipients left, Sent
            // keeps the gateway's verdict. If the gateway accepted it, the item is moved to Deleted
            // Items and deleted there; a refused one stays unsent.
            if (MailItem.Recipients.Count == 0)
            {
                if (Sent)
                {
                    OutLook.MAPIFolder oDeletedItemsFolder = MailItem.Application.Session.GetDefaultFolder(
                        OutLook.OlDefaultFolders.olFolderDeletedItems);
                    OutLook.MailItem itemLast = MailItem.Move(oDeletedItemsFolder) as OutLook.MailItem;
                    itemLast.Delete();
                }
            }
            else
                Sent = false;
            // For example, an accepted reply with SMTP disabled and no recipients left returns
            // true; the same reply with recipients remaining returns false.
            return (Sent && Globals.GeneralSettings.SMTPDisabled);
        }

        public OutLook.MailItem MailItem
        {
            get { return mymailitem; }
        }

        /// <summary>
        /// Converts to whole seconds since the Unix epoch with no time zone conversion, so one day
        /// after the epoch gives 86400. The cast to int drops fractions and wraps for values
        /// outside the int range.
        /// </summary>
        public void SetScheduleTime(DateTime dtScheduleTime)
        {
            TimeSpan ts = dtScheduleTime - new DateTime(1970, 1, 1, 0, 0, 0);
            this.XMLMessage.ScheduleTime = (int)ts.TotalSeconds;
        }

        /// <summary>
        /// Single messages return without an Outlook submit. Broadcast and multiple messages set
        /// DeleteAfterSubmit so no Sent Items copy stays, and any other type is submitted without
        /// that flag.
        /// </summary>
        private void SendSMTP()
        {

            switch (XMLMessage.MessageType)
            {
                case XMLMessageLib.tMessageType.BroadcastMessages:
                case XMLMessageLib.tMessageType.MultipleMessages:
                    MailItem.DeleteAfterSubmit = true;
                    break;
                case XMLMessageLib.tMessageType.SingleMessage:
                    return;
            }
            // The _MailItem interface is used because MailItem exposes both a Send method and a
            // Send event, which makes a direct call ambiguous.
            OutLook._MailItem x = MailItem as OutLook._MailItem;
            x.Send();
        }
        /// <summary>
        /// Strips older security attachments listed by semicolon-separated name in the settings,
        /// then builds and adds a new one. For each name the search reports a match, the found
        /// attachment is deleted and the found reference is reset before the next name.
        /// </summary>
        private void AddSecurityAttachment()
        {
            string searchStr = DalvoNix.Properties.Settings.Default.AllSecurityAttachmentNames;
            string[] searchStrs = searchStr.Split(';');
            foreach (string str in searchStrs)
            {
                if (MailItemMngr.SearchAttachments(MailItem, str))
                {
                    ((Microsoft.Office.Interop.Outlook._Attachment)MailItemMngr.AttachmentFound).Delete();
                    MailItemMngr.ResetLastFoundAttachment();
                }
            }
            string to, cc, bcc;
            FillRecipientLines(out to, out cc, out bcc);
            // The multiple and broadcast flags are derived from MessageType, and the message ID
            // falls back to "0" when there is no parsed reply.
            string TMSecurityAttachmentFile = TMSecurityAttachment.CreateSecurityAttachments(MailItem.Subject, MailItem.Body, MailItem.SenderName, to, cc, bcc, true, false, XMLMessage.MessageType == XMLMessageLib.tMessageType.MultipleMessages, XMLMessage.MessageType == XMLMessageLib.tMessageType.BroadcastMessages, false, Response != null ? Response.MessageID : "0", XMLMessage.ReplyTo, XMLMessage.ScheduleTime);
            MailItem.Attachments.Add(TMSecurityAttachmentFile, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 0, TMSecurityAttachment.GetSecurityFileName());

        }

        /// <summary>
        /// Builds "Name&lt;Address&gt;," entries with a trailing comma per recipient, so every
        /// non-empty line ends in a comma. Any recipient type other than To, CC or BCC throws.
        /// </summary>
        private void FillRecipientLines(out string ToLine, out string CCLine, out string BCCLine)
        {
            ToLine = "";
            CCLine = "";
            BCCLine = "";
            foreach (OutLook.Recipient recp in TMRecipients)
            {
                string recipient = recp.Name + "<" + recp.Address + ">,";
                switch ((OutLook.OlMailRecipientType)recp.Type)
                {
                    case OutLook.OlMailRecipientType.olTo:
                        ToLine += recipient;
                        break;
                    case OutLook.OlMailRecipientType.olCC:
                        CCLine += recipient;
                        break;
                    case OutLook.OlMailRecipientType.olBCC:
                        BCCLine += recipient;
                        break;
                    default:
                        throw new Exception("Wrong enum value");

                }

            }

        }

        /// <summary>
        /// Walks the recipients from the last index down so deletions never shift indexes still to
        /// be visited. With three recipients it visits 3, 2, 1, and deleting 3 leaves 1 and 2 in
        /// place. Recipients added during the walk go to the end, past the indexes still ahead, so
        /// they are not visited. Recipients without the configured SMTP server suffix are left on
        /// the mail item.
        /// </summary>
        private List<OutLook.Recipient> FilterRecipients()
        {
            List<OutLook.Recipient> recipients = new List<OutLook.Recipient>();
            OutLook.Recipient item;
            int recipientCount = MailItem.Recipients.Count;

            //part of the recipient list was changed by the incoming SMTP call.
            //going backwards through the list and removing from them.
            for (int i = recipientCount; i >= 1; i--)
            {
                item = MailItem.Recipients[i];
                //if we got here then we got the RESOLVED recpient list, meaning we got only the mails, and not the alias
                if (item.AddressEntry.DisplayType == OutLook.OlDisplayType.olPrivateDistList)
                {
                    //item is an alias
                    foreach (OutLook.AddressEntry ae in item.AddressEntry.Members)
                    {
                        //Unliky in plugin 2003 where alias->sub alias are one SMTP message away,
                        //here we need to do the conversion ourselves
                        if (ae.Address.EndsWith(Globals.GeneralSettings.TeleMessageSMTPServer))
                        {
                            // Builds the recipient for the XML side from the member's entry ID and
                            // gives it the distribution list's To, CC or BCC type.
                            OutLook.Recipient newrecp = Connect.TheConnect.Application.Session.GetRecipientFromID(ae.ID);
                            newrecp.Type = item.Type;
                            recipients.Add(newrecp);
                            if (!Globals.GeneralSettings.SMTPDisabled) {
                                // With SMTP enabled, the member is also put back on the mail item
                                // by name, so it is not lost when the list itself is deleted
                                // below.
                                newrecp = MailItem.Recipients.Add(ae.Name);
                                newrecp.Resolve();
                                if (!newrecp.Resolved)
                                {
                                    LoggerObj.warn("Failed to resolve \"" + ae.Name + "\" , using alias instead");
                                    MailItem.Recipients.Remove(newrecp.Index);
                                    // Example: a name "Ann (sms)" becomes "Ann - sms " and is then
                                    // re-added as "Ann - sms  <address>".
                                    string recName=ae.Name.Replace("(", "- ");
                                    recName = recName.Replace(")", " ");
                                    newrecp = MailItem.Recipients.Add(recName + " <" + ae.Address + ">");
                                    newrecp.Resolve();
                                }
                                newrecp.Type = item.Type;
                            }
                        }
                    }
                    // The list entry is removed from the mail item whether or not any of its
                    // members matched the server suffix.
                    item.Delete();
                }
                else
                {
                    if (item.AddressEntry.Address.EndsWith(Globals.GeneralSettings.TeleMessageSMTPServer))
                    {
                        recipients.Add(item);
                        // With SMTP disabled the gateway recipient is removed from the mail item,
                        // because the XML request alone delivers it.
                        if (Globals.GeneralSettings.SMTPDisabled)
                            item.Delete();
                    }

                }
            }
            return recipients;
        }



        public bool ShowGUIOnError
        {
            get { return _MakeNoise; }
            set { _MakeNoise = value; }
        }

        public bool ShowGUIOnSuccess
        {
            get { return _ShowGUIOnSuccess=false; }
            set { _ShowGUIOnSuccess = value; }
        }

        /// <summary>
        /// Save failures are only logged, so the loop goes on to the remaining attachments.
        /// </summary>
        protected void SaveAllAttachmentsToTMPFolder(OutLook.MailItem myMailItem, DirectoryInfo TempDir)
        {
            foreach (OutLook.Attachment attachment in myMailItem.Attachments)
            {
                try
                {
                    // Save failures are logged here. The later File.Exists check in AddAttachMent
                    // then throws FileNotFoundException for that attachment. Each attachment gets
                    // a folder of its own, so attachments with the same file name stay apart.
                    attachment.SaveAsFile(TempDir.CreateSubdirectory(attachment.Index.ToString()).FullName + "\\" + attachment.FileName);

                }
                catch (Exception ex)
                {
                    LoggerObj.error(ex);
                }

            }

        }

        /// <summary>
        /// Saves everything first, then adds each file using the same index and file name path the
        /// save step built; the two must stay in step or AddAttachMent throws.
        /// </summary>
        public void FillUpXMLMessageAttachments(OutLook.MailItem myMailItem, DirectoryInfo TempDir)
        {

            SaveAllAttachmentsToTMPFolder(myMailItem, TempDir);
            foreach (OutLook.Attachment attachment in myMailItem.Attachments)
            {
                String path = TempDir.FullName + "\\" + attachment.Index + "\\" + attachment.FileName;
                AddAttachMent(path, attachment.DisplayName);

            }
        }
    }
}
