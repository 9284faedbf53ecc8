/*
 * Holds the id strings that tie entries of outlookUI to code. The menu commands use the TMM
 * prefix, while the bulk SMS, bulk MMS and MMBOX entries use TMT.
 */
namespace DalvoNix
{
    /// <summary>
    /// Ids of the menu and toolbar commands in outlookUI; the control's Tag is "&lt;id&gt;_Id=&lt;n&gt;".
    /// </summary>
    public static class MenuExeItems
    {
        public const string NAME_MENUEXE_SENT_MESSAGES_STATUS = "TMM.SentMessagesStatus";
        public const string NAME_MENUEXE_SET_PHONE_ORIGINATOR = "TMM.SetPhoneOriginator";
        public const string NAME_MENUEXE_ACCOUNT_USAGE = "TMM.AccountUsage";
        public const string NAME_MENUEXE_SMS_MMS_SETTINGS = "TMM.SMSMMSSettings";
        public const string NAME_MENUEXE_FAX_SETTINGS = "TMM.FaxSettings";
        public const string NAME_MENUEXE_VOICE_GREETING = "TMM.VoiceGreeting";
        public const string NAME_MENUEXE_FORWARDING_RULES = "TMM.ForwardingRules";
        public const string NAME_MENUEXE_BLOCKING_HOURS = "TMM.BlockingHours";
        public const string NAME_MENUEXE_USER_PROFILE = "TMM.UserProfile";
        public const string NAME_MENUEXE_PURCHASE_CREDIT = "TMM.PurchaseCredit";
        public const string NAME_MENUEXE_OPEN_SITE = "TMM.OpenSite";
        /// <summary>
        /// The constant's name is spelled differently from its id; only the string value is used
        /// when matching controls.
        /// </summary>
        public const string NAME_MENUEXE_FOREGOT_YOUR_PASSWORD = "TMM.ForgotYourPassword";
        public const string NAME_MENUEXE_PRODUCT_DEMO = "TMM.ProductDemo";
        public const string NAME_MENUEXE_HELP = "TMM.Help";
        public const string NAME_MENUEXE_CONNECTION_SETTINGS = "TMM.ConnectionSettings";
        /// <summary>
        /// The id carries a Login suffix that the constant name lacks, so lookups have to use this
        /// constant and not a string built from the name.
        /// </summary>
        public const string NAME_MENUEXE_CHANGE_ACCOUNT = "TMM.ChangeAccount_Login";
        public const string NAME_MENUEXE_LOGOUT = "TMM.Logout";
        public const string NAME_MENUEXE_ABOUT = "TMM.About";
        public const string NAME_MENUEXE_OPTIONS = "TMM.Options";
        public const string NAME_MENUEVENT_BULKSMS = "TMT.Outlook.Bulk_SMS";
        public const string NAME_MENUEVENT_BULKMMS = "TMT.Outlook.Bulk_MMS";
        public const string NAME_MENUEVENT_MMBOX = "TMT.MMBOX";
    }
}
