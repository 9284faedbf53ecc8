// Stand-in of the messaging gateway: the XML message service (POST /xmlmessage), the sign-in
// service (GET /login), the account settings (GET /settings, POST to save the copy-to address)
// and the account pages (GET /page/<type>), over HTTP on 127.0.0.1. Accounts come from a plain
// accounts file (changes last for the run); accepted messages are appended to a message log file.
// Start: mono GatewayServer.exe <port> <accountsFile> <messageLogFile>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace GatewayServer
{
    class Account
    {
        public string User, Password, Mobile, FwMmsTo;
        public decimal Balance;
        public int Template, SmsSplit;
    }

    static class Program
    {
        const decimal CostPerRecipient = 0.10m;
        static readonly string[] DeviceTypes = { "deviceSMS", "deviceMMS", "deviceFax", "devicePhone", "deviceTEMMess" };
        static readonly string[] MessageTypes = { "SingleMessage", "MultipleMessages", "BroadcastMessages" };
        // Title of the page for each ConfigWindowTypes member.
        static readonly Dictionary<string, string> Pages = new Dictionary<string, string>
        {
            { "SentMessagesStatus", "Sent Messages Status" }, { "CellularNumbers", "Set Phone Originator" },
            { "Usage", "Account Usage" }, { "SMSMMSPage", "SMS/MMS Settings" }, { "Fax", "Fax Settings" },
            { "Voice", "Voice Greeting" }, { "ForwardingRules", "Forwarding Rules" }, { "BlockingHours", "Blocking Hours" },
            { "UserProfile", "User Profile" }, { "PurchaseCredit", "Purchase Credit" }, { "OpenSite", "Site" },
            { "BulkSMS", "Bulk SMS" }, { "BulkMMS", "Bulk MMS" }, { "Forgot_your_password", "Forgot your password" },
            { "ProductPresentation", "Product Demo" }, { "Help", "Help" }, { "MMBox", "MMBox / Copy to Email" }
        };

        static Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        static string logFile;
        static int lastMessageId;

        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono GatewayServer.exe <port> <accountsFile> <messageLogFile>");
                Environment.Exit(2);
            }
            LoadAccounts(args[1]);
            logFile = args[2];
            string prefix = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            // One request at a time, so balances need no locking.
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ctx.Request.Url.AbsolutePath + ": " + ex);
                    ctx.Response.Abort();
                }
            }
        }

        // One account per line: user password balance mobile fw-mms-to template sms-split
        // ("-" for an empty mobile or address); '#' starts a comment.
        static void LoadAccounts(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Split('#')[0].Trim();
                if (text == "")
                    continue;
                string[] f = text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length != 7)
                    throw new FormatException("accounts file: 7 fields expected in \"" + line + "\"");
                accounts[f[0]] = new Account
                {
                    User = f[0], Password = f[1], Balance = decimal.Parse(f[2], CultureInfo.InvariantCulture),
                    Mobile = f[3] == "-" ? "" : f[3], FwMmsTo = f[4] == "-" ? "" : f[4],
                    Template = int.Parse(f[5]), SmsSplit = int.Parse(f[6])
                };
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            string user = req.QueryString["user"], password = req.QueryString["password"];
            Account acc;
            string answer, type = "text/xml";
            if (path == "/xmlmessage" && req.HttpMethod == "POST")
            {
                using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8))
                    answer = XmlMessage(r.ReadToEnd());
            }
            else if (path == "/login")
            {
                int status = Check(user, password, out acc);
                answer = Response(status, status == 100 ? "Login accepted" : Description(status), null, null);
            }
            else if (path == "/settings")
            {
                // A POST saves the account's copy-to address, the form field fw_mms_to.
                if (req.HttpMethod == "POST" && Check(user, password, out acc) == 100)
                    using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8))
                        foreach (string field in r.ReadToEnd().Split('&'))
                            if (field.StartsWith("fw_mms_to="))
                                acc.FwMmsTo = WebUtility.UrlDecode(field.Substring("fw_mms_to=".Length));
                answer = Settings(user, password);
            }
            else if (path.StartsWith("/page/") && Pages.ContainsKey(path.Substring(6)))
            {
                string title = Pages[path.Substring(6)];
                type = "text/html";
                answer = "<html><head><title>" + title + "</title></head><body><h1>" + title + "</h1><p>";
                if (Check(user, password, out acc) == 100)
                    answer += "Account: " + WebUtility.HtmlEncode(acc.User) + ", balance " + Money(acc.Balance);
                else
                    answer += "not signed in";
                answer += "</p></body></html>";
            }
            else
            {
                ctx.Response.StatusCode = 404;
                answer = "not found";
                type = "text/plain";
            }
            Console.WriteLine(req.HttpMethod + " " + path + " -> " + ctx.Response.StatusCode);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static int Check(string user, string password, out Account acc)
        {
            if (user == null || !accounts.TryGetValue(user, out acc))
            {
                acc = null;
                return 300;
            }
            return acc.Password == password ? 100 : 301;
        }

        static string Description(int status)
        {
            switch (status)
            {
                case 300: return "User does not exist";
                case 301: return "Invalid password";
                case 305: return "Not enough credit";
                case 310: return "Message must contain at least one destination";
                default: return "XML validation error";
            }
        }

        static string Money(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Response(int status, string desc, string id, string key)
        {
            string s = "<TELEMESSAGE><TELEMESSAGE_CONTENT><RESPONSE><RESPONSE_STATUS>" + status + "</RESPONSE_STATUS>" +
                "<RESPONSE_STATUS_DESC>" + SecurityElement.Escape(desc) + "</RESPONSE_STATUS_DESC>";
            if (id != null)
                s += "<MESSAGE_ID>" + id + "</MESSAGE_ID><MESSAGE_KEY>" + key + "</MESSAGE_KEY>";
            return s + "</RESPONSE></TELEMESSAGE_CONTENT></TELEMESSAGE>";
        }

        static string Settings(string user, string password)
        {
            Account acc;
            int status = Check(user, password, out acc);
            if (status != 100)
                return "<USER_SETTINGS><ERROR>Failure</ERROR><ERROR_DESCRIPTION>" + Description(status) + "</ERROR_DESCRIPTION></USER_SETTINGS>";
            return "<USER_SETTINGS><ERROR>Success</ERROR><ERROR_DESCRIPTION></ERROR_DESCRIPTION>" +
                "<TEMPLATE>" + acc.Template + "</TEMPLATE><SMS_SPLIT>" + acc.SmsSplit + "</SMS_SPLIT>" +
                "<FW_MMS_TO>" + SecurityElement.Escape(acc.FwMmsTo) + "</FW_MMS_TO><BALANCE>" + Money(acc.Balance) + "</BALANCE>" +
                "<MOBILE>" + SecurityElement.Escape(acc.Mobile) + "</MOBILE></USER_SETTINGS>";
        }

        static string Field(XmlNode node, string xpath)
        {
            XmlNode n = node.SelectSingleNode(xpath);
            if (n == null)
                throw new FormatException("missing " + xpath);
            return n.InnerText;
        }

        // Checks a request made by XMLMessageLib's PrepareRequest; an accepted message is
        // charged and logged.
        static string XmlMessage(string body)
        {
            XmlNode msg;
            string user, type;
            long schedule;
            StringBuilder recipients = new StringBuilder(), attachments = new StringBuilder();
            int count = 0;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(body);
                msg = doc.SelectSingleNode("/XMLMESSAGE_REQUEST/MESSAGE");
                if (msg == null)
                    throw new FormatException("no XMLMESSAGE_REQUEST/MESSAGE");
                Account account;
                user = Field(doc, "/XMLMESSAGE_REQUEST/AUTH/USER_NAME");
                int status = Check(user, Field(doc, "/XMLMESSAGE_REQUEST/AUTH/PASSWORD"), out account);
                if (status != 100)
                    return Response(status, Description(status), null, null);
                type = MessageTypes[int.Parse(Field(msg, "@TYPE"))];
                schedule = long.Parse(Field(msg, "@SCHEDULE"));
                foreach (XmlNode r in msg.SelectNodes("RECIPIENTS/*"))
                {
                    string device = Field(r, "@DEVICE");
                    if (Array.IndexOf(DeviceTypes, device) < 0)
                        throw new FormatException("unknown device type " + device);
                    recipients.AppendLine(r.Name.ToLowerInvariant() + ": " + device + " " + r.InnerText + " \"" + Field(r, "@NAME") + "\"");
                    count++;
                }
                foreach (XmlNode a in msg.SelectNodes("ATTACHMENT"))
                    attachments.AppendLine("attachment: " + Field(a, "@NAME") + " (file " + Field(a, "@FILE") + ", " + Field(a, "@MIME") + ", " +
                        Convert.FromBase64String(a.InnerText).Length + " bytes)");
                if (count == 0)
                    return Response(310, Description(310), null, null);
                decimal cost = CostPerRecipient * count;
                if (account.Balance < cost)
                    return Response(305, Description(305) + ": the message costs " + Money(cost) + ", the balance is " + Money(account.Balance), null, null);

                string id = (++lastMessageId).ToString(), key = Guid.NewGuid().ToString("N").Substring(0, 16);
                XmlNode from = msg.SelectSingleNode("FROM");
                string when = schedule == 0 ? "now" : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(schedule).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
                StringBuilder log = new StringBuilder();
                log.AppendLine("=== MESSAGE " + id + " key " + key + " accepted " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
                log.AppendLine("account: " + account.User + " (client " + Field(doc, "/XMLMESSAGE_REQUEST/AUTH/CLIENT_TYPE") + ")");
                log.AppendLine("type: " + type);
                log.AppendLine("from: " + (from == null ? "-" : Field(from, "@DEVICE") + " " + from.InnerText));
                log.AppendLine("reply-to: " + Field(msg, "@REPLY_TO"));
                log.AppendLine("schedule: " + when + " (" + schedule + ")");
                log.Append(recipients);
                log.AppendLine("subject: " + Field(msg, "SUBJECT"));
                log.AppendLine("body-type: " + Field(msg, "@BODY_TYPE"));
                log.AppendLine("body:");
                foreach (string line in Field(msg, "BODY").Split('\n'))
                    log.AppendLine("  " + line.TrimEnd('\r'));
                log.Append(attachments);
                log.AppendLine("cost: " + Money(cost) + ", balance left: " + Money(account.Balance - cost));
                log.AppendLine("=== END MESSAGE " + id);
                File.AppendAllText(logFile, log.ToString(), new UTF8Encoding(false));
                account.Balance -= cost;
                return Response(100, "Message accepted", id, key);
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException)
            {
                return Response(401, Description(401) + ": " + ex.Message, null, null);
            }
        }
    }
}
