/*
 * Serves the add-in's settings, account login and gateway calls from one static class. Settings
 * are properties that read the client ini, the Outlook plug-in ini or the registry on every
 * access, most through helpers that take the calling property's name as the key. TryLogin loops
 * between CheckLogin and the login dialog. CheckLogin records the account the gateway accepted,
 * which isUserRegistered compares with the stored one, and clears UserInternetSettings.Error so
 * that the next FwMmsToAddress read fetches that account's settings. Both gateway calls go through
 * GetXml, which puts the account in the query string and parses the reply as XML that NodeText
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using TM.LoggerClass;

namespace TM.Config
{
    /// <summary>
    /// The add-in's settings, the login state and the shared dialogs. Every setting is read from
    /// its ini file or registry value when it is asked for.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Keys of AvailableDeviceTypesHash; TypeChoose and TypeSMS are always offered, the other
        /// three depend on visibility flags.
        /// </summary>
        public enum ContactsType { TypeChoose, TypeSMS, TypeMMS, TypeFax, TypeVoice }

        /// <summary>
        /// Shows the login dialog used by TryLogin and the connection-settings dialog used by
        /// DialogConnectSettings.
        /// </summary>
        public static readonly TeleMessage.SharedDialogs TelemessageSharedDialogsObject = new TeleMessage.SharedDialogs();
        public static readonly TeleMessage.SharedUtils TelemessageSharedUtilsObject = new TeleMessage.SharedUtils();

        // The messaging client's ini (device prefixes in section "TeleMessage").
        public static readonly IniFile ini = Cloud.TmIni;

        // The user name and password the gateway last accepted; null until a login succeeds.
        private static string _acceptedUser;
        /// <summary>
        /// Written only by CheckLogin when the gateway answers status 100, and never cleared
        /// afterwards.
        /// </summary>
        private static string _acceptedPassword;

        #region ini helpers
        // Client ini, section TeleMessage; the key is the calling member's name.
        private static string TmValue(string def, [CallerMemberName] string key = "")
        {
            // Called with no key from a property getter, the compiler passes the property's name,
            // so BidiMode reads key "BidiMode" of section TeleMessage and gets "bdLeftToRight"
            // when it is missing.
            return Cloud.TmIni.get_IniString(Cloud.SECT_TELEMESSAGE, key, def);
        }

        private static bool TmFlag(bool def, [CallerMemberName] string key = "")
        {
            // GetBool accepts 1, true or yes and 0, false or no in any case; any other text, or a
            // missing key, gives def, so "Yes" reads as true and "on" gives the default.
            return Cloud.TmIni.GetBool(Cloud.SECT_TELEMESSAGE, key, def);
        }

        // Outlook plug-in ini: flags in section TeleMessage, texts in section Resources.
        internal static bool Flag(bool def = true, [CallerMemberName] string key = "")
        {
            // The default is true, so a flag with no key in the Outlook ini shows its item; only
            // callers that pass false hide it by default.
            return Cloud.get_IniBool(Cloud.SECT_TELEMESSAGE, key, def);
        }

        internal static string Text(string def, [CallerMemberName] string key = "")
        {
            // Properties whose name is not the ini key pass the key explicitly, as AccountBalance
            // does with "AccountBalanceLabel".
            return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, key, def);
        }
        #endregion

        public static class GeneralSettings
        {
            /// <summary>
            /// Read from the registry on each access; a missing value gives "", never null.
            /// </summary>
            public static string UserName { get { return Cloud.get_RegString("UserName", ""); } }
            public static string Password { get { return Cloud.get_RegString("Password", ""); } }
            /// <summary>
            /// True whenever a password is stored, whatever its value.
            /// </summary>
            public static bool RememeberMe { get { return Password.Length > 0; } }

            /// <summary>
            /// True only while the stored user name and password are the ones the gateway accepted
            /// at login.
            /// </summary>
            public static bool isUserRegistered
            {
                // False until CheckLogin has accepted an account, and false again as soon as the
                // stored user name or password differs from the accepted pair, which makes
                // TryLogin check with the gateway again.
                get { return _acceptedUser != null && _acceptedUser == UserName && _acceptedPassword == Password; }
            }

            /// <summary>
            /// Used as the title of every message box in this class and inside the cost warning
            /// text.
            /// </summary>
            public static string Distribution { get { return Cloud.get_TmIniString(Cloud.SECT_STRINGS, "Distribution", "Telemessage"); } }
            public static string BidiMode { get { return TmValue("bdLeftToRight"); } }
            public static string TeleMessageSMTPServer { get { return TmValue(""); } }
            /// <summary>
            /// Built from two separate reads; with no SMTP server key the address ends in "@".
            /// </summary>
            public static string CurrAccountMailAddress { get { return UserName + "@" + TeleMessageSMTPServer; } }
            public static string XmlMessagePostUrl { get { return Cloud.GatewayUrl("XmlMessagePostUrl"); } }
            public static bool SMTPDisabled { get { return TmFlag(false); } }
            public static bool XMLDisabled { get { return TmFlag(false); } }
            public static bool SendEmailInXMLMessage { get { return TmFlag(false); } }

            /// <summary>
            /// Empty while Balance is null or empty, that is before a successful settings fetch or
            /// when the reply had no BALANCE; otherwise the label text with {0} replaced by the
            /// balance.
            /// </summary>
            public static string AccountBalance
            {
                get
                {
                    string balance = UserInternetSettings.Balance;
                    return string.IsNullOrEmpty(balance) ? "" : string.Format(Text("Balance: {0}", "AccountBalanceLabel"), balance);
                }
            }

            public static bool FAXVisible { get { return Flag(); } }
            public static bool VoiceVisible { get { return Flag(); } }
            public static bool EMAILVisible { get { return Flag(); } }
            public static bool TestVisible { get { return Flag(false); } }

            /// <summary>
            /// Read from the Outlook ini; the default keeps a {0} placeholder for the caller to
            /// fill.
            /// </summary>
            public static string TelesentFolderName { get { return Cloud.get_IniString(Cloud.SECT_TELEMESSAGE, "TelesentFolderName", "{0} Sent"); } }
            public static string TelesentFolderURL
            {
                // The registry Server override is applied first, then the stored account is
                // appended as query parameters.
                get { return AccountUrl(Cloud.GatewayUrl("TelesentFolderURL"), UserName, Password); }
            }

            /// <summary>
            /// Each flag reads the key of its own name from section TeleMessage of the Outlook ini;
            /// TelesentFolderVisible is the only one hidden by default.
            /// </summary>
            public static class ButtonVisibility
            {
                public static bool TelesentFolderVisible { get { return Flag(false); } }
                public static bool ReenableCostMessageVisible { get { return Flag(); } }
                public static bool MainMenuVisible { get { return Flag(); } }
                public static bool ChangeAccountVisible { get { return Flag(); } }
                public static bool LogoutVisible { get { return Flag(); } }
                public static bool OptionsSubmenuVisible { get { return Flag(); } }
                public static bool SMSSettingsVisible { get { return Flag(); } }
                public static bool FaxSettingsVisible { get { return Flag(); } }
                public static bool VoiceGreetingVisible { get { return Flag(); } }
                public static bool ForwardingRulesVisible { get { return Flag(); } }
                public static bool BlockingHoursVisible { get { return Flag(); } }
                public static bool UserProfileVisible { get { return Flag(); } }
                public static bool SetOriginatorVisible { get { return Flag(); } }
                public static bool AccountUsageVisible { get { return Flag(); } }
                public static bool ConnectionSettingsVisible { get { return Flag(); } }
                public static bool SentMessagesVisible { get { return Flag(); } }
                public static bool PurchaseCreditVisible { get { return Flag(); } }
                public static bool OpenSiteVisible { get { return Flag(); } }
                public static bool HelpVisible { get { return Flag(); } }
                public static bool ForgotPasswordVisible { get { return Flag(); } }
                public static bool ProductDemoVisible { get { return Flag(); } }
                public static bool AboutVisible { get { return Flag(); } }
                public static bool ToolBarVisible { get { return Flag(); } }
                public static bool ComposeSMSVisible { get { return Flag(); } }
                public static bool ForwardingVisible { get { return Flag(); } }
                public static bool RemindersVisible { get { return Flag(); } }
                public static bool BulkSMSVisible { get { return Flag(); } }
                public static bool BulkMMSVisible { get { return Flag(); } }
                public static bool CopyToEmailVisible { get { return Flag(); } }
                public static bool MMBOXVisible { get { return Flag(); } }
            }
        }

        public static class MMSSettings
        {
            /// <summary>
            /// Also decides whether TypeMMS is offered in AvailableDeviceTypesHash.
            /// </summary>
            public static bool VisibleMMS { get { return Flag(); } }
            public static bool VisibleMMSOptions { get { return Flag(); } }
            /// <summary>
            /// Each text reads the Resources key of the property's name, falling back to the
            /// English text shown.
            /// </summary>
            public static string MMSComposerTitle { get { return Text("SMS/MMS Editor"); } }
            public static string ConfirmMMSDiscard { get { return Text("Discard the current presentation and start a new one?"); } }
            public static string MmsEditFrmButtonOK { get { return Text("OK"); } }
            public static string MmsEditFrmButtonCancel { get { return Text("Cancel"); } }
            public static string MmsEditFrmMenuFilePopup { get { return Text("&File"); } }
            public static string MmsEditFrmMenuFileNewMms { get { return Text("&New Presentation"); } }
            public static string MmsEditFrmMenuFileOK { get { return Text("&Save and Close"); } }
            public static string MmsEditFrmMenuFileCancel { get { return Text("&Discard"); } }
            public static string MmsEditFrmMenuOptionsPopup { get { return Text("&Options"); } }
            public static string MmsEditFrmMenuOptionsSettings { get { return Text("&Settings"); } }
        }

        public static class SMSSettings
        {
            // A split count of 0 (also the value before the account's settings are known) puts no
            // limit on the number of SMS parts.
            public const int UNLIMITED_SPLITS = 0;

            /// <summary>
            /// Read from the client ini; a missing or non-numeric value gives 1 here and 0 for
            /// YellowLimit.
            /// </summary>
            public static int EnableCostLimit { get { return Cloud.TmIni.GetInt(Cloud.SECT_TELEMESSAGE, "EnableCostLimit", 1); } }
            public static int YellowLimit { get { return Cloud.TmIni.GetInt(Cloud.SECT_TELEMESSAGE, "YellowLimit", 0); } }

            /// <summary>
            /// Asks whether to send a message that is charged to the account, unless the user turned
            /// the charge notification off. Returns 2 when the user chose not to send, 1 otherwise.
            /// </summary>
            public static int AskUserToSendAlthoughItCost()
            {
                // When OutlookOnlySettings.isCostDialogShown is false, 1 is returned with no
                // dialog.
                if (!OutlookOnlySettings.isCostDialogShown())
                    return 1;
                string msg = string.Format(Text("This message is charged to your {0} account. Send it?", "CostWarning"), GeneralSettings.Distribution);
                // Yes gives 1, No gives 2.
                return Ask(msg) ? 1 : 2;
            }

            public static bool AskUserToPassTheRedLimit(uint userSplits, uint count)
            {
                // In the text {0} is userSplits and {1} is count, so 3 and 5 read "needs 5 … at
                // most 3"; an ini replacement must keep that argument order.
                return Ask(string.Format(Text("The message needs {1} SMS messages, but your account sends at most {0} per message; the rest of the text will be lost. Send it anyway?", "RedLimitWarning"), userSplits, count));
            }

            public static bool AskUserToPassTheYellowLimit(uint count)
            {
                return Ask(string.Format(Text("The message will be sent as {0} SMS messages. Send it anyway?", "YellowLimitWarning"), count));
            }

            private static bool Ask(string msg)
            {
                // True only when the user picks Yes.
                return MessageBox.Show(msg, GeneralSettings.Distribution, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }
        }

        /// <summary>
        /// The account's settings as the gateway's /settings page gave them last; before the first
        /// fetch the split and template come from the values stored in the registry.
        /// </summary>
        public static class UserInternetSettings
        {
            private static string _fwMmsToAddress;
            /// <summary>
            /// -1 marks a value not yet fetched, so Template and SMSSplit fall back to the
            /// registry.
            /// </summary>
            private static int _template = -1, _smsSplit = -1;
            /// <summary>
            /// Set by GetUserSettingsFromServer and read by GeneralSettings.AccountBalance.
            /// </summary>
            internal static string Balance;

            // Error is null until the settings are fetched, and again after a new login.
            public static string Error { get; internal set; }
            /// <summary>
            /// Set only by GetUserSettingsFromServer, from the reply or from the exception message.
            /// </summary>
            public static string ErrorDescription { get; private set; }
            public static string MobileNumber { get; private set; }

            public static int Template
            {
                // Before a fetch a registry value of "5" gives 5, and a missing or non-numeric one
                // gives 0.
                get { return _template >= 0 ? _template : RegNumber("smsTemplateSize"); }
            }

            public static int SMSSplit
            {
                get { return _smsSplit >= 0 ? _smsSplit : RegNumber("splitSmsUser"); }
            }

            /// <summary>
            /// The address MMS copies go to. The first read fetches the account's settings; setting
            /// it saves it to them.
            /// </summary>
            public static string FwMmsToAddress
            {
                get
                {
                    // Error is null only before the first fetch after a login, so the fetch runs
                    // once per login; a failed fetch leaves "Failure" and is not retried on later
                    // reads.
                    if (Error == null)
                        GetUserSettingsFromServer();
                    // Never null, even when no fetch has succeeded.
                    return _fwMmsToAddress ?? "";
                }
                set
                {
                    // The local copy is kept even when the post below fails.
                    _fwMmsToAddress = value;
                    // The value is escaped for the form body, so "a b" is posted as
                    // "fw_mms_to=a%20b"; the reply then refreshes every cached field, this one
                    // included.
                    GetUserSettingsFromServer("fw_mms_to=" + Uri.EscapeDataString(value));
                }
            }

            /// <summary>
            /// Fetches the account's settings; with form fields, posts them to be saved first.
            /// </summary>
            public static void GetUserSettingsFromServer(string save = null)
            {
                // Network, HTTP and XML errors alike end in the catch below, which sets Error to
                // "Failure".
                try
                {
                    XmlDocument doc = GetXml(Cloud.GatewayUrl("UserSettingsUrl"), GeneralSettings.UserName, GeneralSettings.Password, save);
                    ErrorDescription = NodeText(doc, "ERROR_DESCRIPTION");
                    Error = NodeText(doc, "ERROR");
                    // Any other ERROR text, including "" when the node is missing, leaves every
                    // cached value as it was.
                    if (Error != "Success")
                    {
                        LoggerObj.warn("User settings refused: " + ErrorDescription);
                        return;
                    }
                    // TryParse writes 0 when the node is missing or not a number, so after a
                    // successful fetch Template and SMSSplit read 0 instead of falling back to the
                    // registry.
                    int.TryParse(NodeText(doc, "TEMPLATE"), out _template);
                    int.TryParse(NodeText(doc, "SMS_SPLIT"), out _smsSplit);
                    _fwMmsToAddress = NodeText(doc, "FW_MMS_TO");
                    Balance = NodeText(doc, "BALANCE");
                    MobileNumber = NodeText(doc, "MOBILE");
                    LoggerObj.debug("User settings received, balance " + Balance);
                }
                catch (Exception ex)
                {
                    ErrorDescription = ex.Message;
                    Error = "Failure";
                    LoggerObj.error("Getting the user settings failed", ex);
                }
            }

            private static int RegNumber(string name)
            {
                int value;
                // Missing or non-numeric values give 0, the same as UNLIMITED_SPLITS.
                return int.TryParse(Cloud.get_RegString(name, ""), out value) ? value : 0;
            }
        }

        /// <summary>
        /// The device labels of the "Treat numbers as" combo, the same ini texts that
        /// MailItemMngr.SetTreatNumberRegKey maps back to device types.
        /// </summary>
        public static Dictionary<ContactsType, string> AvailableDeviceTypesHash
        {
            get
            {
                Dictionary<ContactsType, string> types = new Dictionary<ContactsType, string>();
                // Rebuilt on every read, so visibility flags and texts changed in the ini are
                // picked up the next time.
                types.Add(ContactsType.TypeChoose, Text("//let me choose", "OneOffChoose"));
                types.Add(ContactsType.TypeSMS, Text("//sms", "OneOffSMS"));
                if (MMSSettings.VisibleMMS)
                    types.Add(ContactsType.TypeMMS, Text("//mms", "OneOffMMS"));
                if (GeneralSettings.FAXVisible)
                    types.Add(ContactsType.TypeFax, Text("//fax", "OneOffFax"));
                if (GeneralSettings.VoiceVisible)
                    types.Add(ContactsType.TypeVoice, Text("//voice call", "OneOffVoice"));
                return types;
            }
        }

        public static void DialogConnectSettings()
        {
            TelemessageSharedDialogsObject.ShowConnectionSettings(null);
        }

        /// <summary>
        /// True when the stored account is logged in. Otherwise the stored user name and password
        /// are checked with the gateway; while it refuses them, its reason is shown and the login
        /// dialog asks again. False when the user cancels the dialog.
        /// </summary>
        public static bool TryLogin()
        {
            // No network call when the stored account is the one already accepted.
            if (GeneralSettings.isUserRegistered)
                return true;
            while (true)
            {
                // Read anew on each pass, so values changed while the login dialog was open are
                // the ones checked next.
                string user = GeneralSettings.UserName;
                string password = GeneralSettings.Password;
                // With either value empty the gateway is not asked and the dialog opens at once.
                if (user.Length > 0 && password.Length > 0)
                {
                    string refusal = CheckLogin(user, password);
                    if (refusal == null)
                        return true;
                    // The reason is the gateway's description, which may be empty, or an exception
                    // message.
                    MessageBox.Show(refusal, GeneralSettings.Distribution, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // The loop ends only when the gateway accepts the account or the user cancels the
                // dialog.
                if (!TelemessageSharedDialogsObject.ShowLogin(null))
                {
                    LoggerObj.user("Login cancelled");
                    return false;
                }
            }
        }

        /// <summary>
        /// Asks the gateway to accept the account. Returns null when it does (status 100),
        /// otherwise the reason.
        /// </summary>
        private static string CheckLogin(string user, string password)
        {
            try
            {
                XmlDocument doc = GetXml(Cloud.GatewayUrl("LoginUrl"), user, password);
                // Only the exact text "100" counts as accepted.
                if (NodeText(doc, "RESPONSE_STATUS") == "100")
                {
                    _acceptedUser = user;
                    _acceptedPassword = password;
                    // Makes the next FwMmsToAddress read fetch the settings of the account just
                    // accepted.
                    UserInternetSettings.Error = null;
                    LoggerObj.info("Login accepted for " + user);
                    return null;
                }
                string reason = NodeText(doc, "RESPONSE_STATUS_DESC");
                LoggerObj.warn("Login refused for " + user + ": " + reason);
                return reason;
            }
            catch (Exception ex)
            {
                LoggerObj.error("Login check failed", ex);
                // Network and XML errors come back as the reason TryLogin shows to the user.
                return ex.Message;
            }
        }

        internal static string AccountUrl(string url, string user, string password)
        {
            // Both values are escaped and null becomes "", so user "a b" and password "x&y" give
            // "?user=a%20b&password=x%26y"; the url must have no query of its own, since '?' is
            // always appended.
            return url + "?user=" + Uri.EscapeDataString(user ?? "") + "&password=" + Uri.EscapeDataString(password ?? "");
        }

        private static XmlDocument GetXml(string url, string user, string password, string form = null)
        {
            XmlDocument doc = new XmlDocument();
            // The account stays in the URL even when a form is posted.
            WebRequest request = WebRequest.Create(AccountUrl(url, user, password));
            try
            {
                if (form != null)
                {
                    // The form goes out as UTF-8 exactly as given, so callers escape its values
                    // first, as FwMmsToAddress does.
                    byte[] body = Encoding.UTF8.GetBytes(form);
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                // A reply that is not XML throws from Load; both callers catch it.
                using (WebResponse response = request.GetResponse())
                    doc.Load(response.GetResponseStream());
            }
            finally
            {
                // The settings thread is aborted when its compose window closes; this frees the
                // connection it was using, which would otherwise hold up the next requests.
                request.Abort();
            }
            // Reached only when the reply loaded; any exception propagates after the request is
            // aborted.
            return doc;
        }

        private static string NodeText(XmlDocument doc, string name)
        {
            // "//" finds the first element of that name at any depth; a missing element gives "".
            XmlNode node = doc.SelectSingleNode("//" + name);
            return node == null ? "" : node.InnerText;
        }
    }
}
