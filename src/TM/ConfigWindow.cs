using System;
using System.ComponentModel;
using System.Diagnostics;
using TM.Config;
using TM.LoggerClass;

namespace TM.GUI
{
    /// <summary>
    /// The gateway's account pages; each opens as /page/&lt;member name&gt;.
    /// </summary>
    public enum ConfigWindowTypes
    {
        SentMessagesStatus, CellularNumbers, Usage, SMSMMSPage, Fax, Voice, ForwardingRules, BlockingHours,
        UserProfile, PurchaseCredit, OpenSite, BulkSMS, BulkMMS, Forgot_your_password, ProductPresentation, Help, MMBox
    }

    /// <summary>
    /// Opens the gateway's account pages in the user's web browser.
    /// </summary>
    public static class ConfigWindow
    {
        public static void ShowConfigWindowIfLoggedIn(ConfigWindowTypes type)
        {
            if (!Globals.TryLogin())
                return;
            ShowConfigWindow(type, Globals.GeneralSettings.UserName, Globals.GeneralSettings.Password);
        }

        /// <summary>
        /// The page URL is the client ini's ConfigWindowUrl with {0} = the page type, plus the
        /// account as query parameters. Where the shell cannot open it on Unix (Mono), the
        /// desktop's opener, xdg-open, is handed the URL. A browser that cannot be started is logged.
        /// </summary>
        public static void ShowConfigWindow(ConfigWindowTypes type, string userName, string password)
        {
            string url = Globals.AccountUrl(string.Format(Cloud.GatewayUrl("ConfigWindowUrl"), type), userName, password);
            LoggerObj.info("Opening the account page " + type + " for " + userName);
            try
            {
                try
                {
                    Process.Start(url);
                }
                catch (Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
                }
            }
            catch (Exception ex)
            {
                LoggerObj.error("Could not open a web browser for " + type, ex);
            }
        }
    }
}
