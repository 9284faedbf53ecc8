/*
 * Outlook add-in entry object: Office creates it through COM, and it serves the compose-window
 * ribbon, the command-bar menus and toggles, and Outlook application events. Ribbon callbacks look
 * up the MailItemMngr for the control's inspector in myActiveItems and forward per-message work to
 * it, logging any error. myInspectors_NewInspector fills myActiveItems for each unsent mail item,
 * and each manager's Item_Closed event removes its entry. Static helpers for labels, tooltips,
 * visibility and combo items read settings and ini strings, and reach instance state through
 * TheConnect, which the newest constructor sets. Folder helpers find store folders for
 * notification monitoring and the sent-messages folder, and temporary MMS directories are tracked
 * so OnBeginShutdown can delete them.
 */
using System;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using Extensibility;
using System.Runtime.InteropServices;
using System.Xml;
using System.Text;
using System.Xml.XPath;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Reflection;
using System.Resources;
using System.Threading;

using TeleMessage;
using TM.Config;
using TM.GUI;
using TM;
using Microsoft.Office.Interop.Outlook;
using stdole;
using PICLOADERCOMLib;
using System.Security.AccessControl;
using System.Security.Principal;
using DalvoNix.GUI;
using Exception = System.Exception;

namespace DalvoNix
{
    /// <summary>
    ///   The object for implementing an Add-in.
    /// </summary>
    [ProgId("DalvoNix.Connect")]
    [Guid("DF1E1BCE-7E67-4565-B08B-D5F47DA99005")]
    public partial class Connect : Office.IRibbonExtensibility, IRibbonHandlers, IDTExtensibility2
    {
        /// <summary>
        /// Starts as DefaultDesktopOnly. Only the getter below changes it, and only toward
        /// right-to-left reading; nothing here sets it back.
        /// </summary>
        static internal MessageBoxOptions _messageDirection = MessageBoxOptions.DefaultDesktopOnly;

        /// <summary>
        /// Any BidiMode other than exactly "bdLeftToRight" (a case-sensitive Equals) switches the
        /// cached value to RightAlign | RtlReading before returning it. The sign-out warning uses
        /// it as its MessageBoxOptions argument.
        /// </summary>
        static internal MessageBoxOptions messageDirection
        {
            get
            {
                if (!Globals.GeneralSettings.BidiMode.Equals("bdLeftToRight"))
                {
                    _messageDirection = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
                }
                return _messageDirection;
            }
        }
        #region params from ini file
        /// <summary>
        /// Labels for the three Reply2Combo entries. GetComboboxItemLabel returns _Reply2default,
        /// _Reply2mobilel and _Reply2email for indexes 0, 1 and 2.
        /// </summary>
        internal static string _Reply2mobilel;
        internal static string _Reply2email;
        internal static string _Reply2default;
        #endregion

        #region resource strings

        internal static bool IsOutlook2003 = false;
        /// <summary>
        /// Each of these properties reads its ini entry on every access rather than caching it,
        /// with the last argument as fallback text. A changed ini value therefore shows on the next
        /// read.
        /// </summary>
        private static string _SMSMMSCommonTab { get { return TM.Config.Cloud.get_TmIniString(Cloud.SECT_STRINGS, "Distribution", "Telemessage"); } }
        /// <summary>
        /// Appends " Tab" to the editor title. With the fallback text the result is "SMS/MMS Editor
        /// Tab".
        /// </summary>
        private static string _SMSMMSCommonGroup { get { return TM.Config.Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "MMSComposerTitle", "SMS/MMS Editor") + " Tab"; } }
        private static string _Reply2Combo { get { return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "ReplyToCaption", "Get Reply To"); } }
        private static string _TMSettingsButton { get { return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "ConnectionSettingsButton", "Connection Settings"); } }
        private static string _TreatNumberAsCombo { get { return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "DefaultResolving", "Treat Numbers as:"); } }

        private static string _MMSComposer { get { return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "EditMMSButtonCaption", "Add Multimedia"); } }
        #endregion

        /// <summary>
        /// Incremented by every Connect constructor call, so it counts the instances created in
        /// this process.
        /// </summary>
        private static int count = 0;
        private static bool InitializedForTheFirstTime = false;

        #region InitGUI

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern System.IntPtr FindWindow(string ClassName, string WindowText);
        [DllImport("TMAddressBook32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int MapiInstallProvider();
        /// <summary>
        /// The Email Forwarding toggle handler checks this after its dialogs. While it is false,
        /// switching forwarding on is cancelled. The OFF path resets it to false.
        /// </summary>
        public bool _EnableEmailForwarding;

        #endregion
        //button objects:
        internal CheckToggleWrapper _CheckReenableCostBtn;
        /// <summary>
        /// The static accessors reach the toggle wrappers through TheConnect, the instance
        /// constructed most recently.
        /// </summary>
        internal static CheckToggleWrapper CheckReenableCostBtn
        {
            get { return TheConnect._CheckReenableCostBtn; }
        }
        internal CheckToggleWrapper _CheckForward;
        /// <summary>
        /// Reports false until the forwarding toggle wrapper exists, then mirrors its Checked
        /// state.
        /// </summary>
        internal static bool CheckForward
        {
            get
            {
                if (TheConnect._CheckForward == null)
                    return false;
                else
                    return TheConnect._CheckForward.Checked;
            }
        }
        internal CheckToggleWrapper _CheckReminder;
        /// <summary>
        /// Same rule as CheckForward, for the reminder toggle: false while there is no wrapper.
        /// </summary>
        internal static bool CheckReminder
        {
            get
            {
                if (TheConnect._CheckReminder == null)
                    return false;
                else
                    return TheConnect._CheckReminder.Checked;
            }
        }

        private List<string> EventRegisteredFoldersList;

        #region PreClickControl
        /// <summary>
        /// Runs before Office flips a command-bar toggle. state is the value before the click, so
        /// false means the user is turning the option on, and setting CancelDefault leaves the
        /// toggle unchanged. The control name is the Tag text before "_Id": a tag "Forward_Id2"
        /// gives "Forward". A Tag without "_Id" makes IndexOf return -1 and Substring throw.
        /// </summary>
        private void _mmmngr_PreClickToggle(Microsoft.Office.Core.CommandBarButton Ctrl, bool state, ref bool CancelDefault)
        {
            string accountMailAddress = Globals.GeneralSettings.CurrAccountMailAddress;
            bool cancelBySelf = false;
            string controlName = Ctrl.Tag.Substring(0, Ctrl.Tag.IndexOf("_Id"));
            switch (controlName)
            {
                case CheckToggleWrapper.CONTROL_NAME_EMAIL_FORWARDING:
                    {
                        LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Email Forwarding\" button");
                        // A failed login returns before anything is stored. CancelDefault is left
                        // untouched, so the toggle still flips.
                        if (Globals.TryLogin() == false)
                            return;
                        if (state == false)//turned on
                        {
                            bool _bidi = Globals.GeneralSettings.BidiMode.Equals("bdRightToLeft");
                            // Finds the active explorer's top-level window by its caption, with
                            // any window class, to own the alert dialog. The handle is narrowed to
                            // int for the dialog call.
                            IntPtr owner = Connect.FindWindow(null, Application.ActiveExplorer().Caption);
                            Globals.TelemessageSharedDialogsObject.ShowCheckBoxDlg(TeleMessage.eWindowType.falert_check, _bidi, null, null, (int)owner);
                            ManageNotifyFolders mngrDlg = new ManageNotifyFolders();
                            mngrDlg.ShowDialog();
                            LoggerClass.LoggerObj.info("Outlook 2007: \"Email Forwarding\" changed to ON");
                            // Forwarding takes effect only if _EnableEmailForwarding is true at
                            // this point. Then events are attached to the forwarded folders;
                            // otherwise the click is cancelled and the toggle stays off.
                            if (_EnableEmailForwarding == false)
                                CancelDefault = true;
                            else
                                AddEventsToForwardedFolders();
                        }
                        else
                        {
                            LoggerClass.LoggerObj.info("Outlook 2007: \"Email Forwarding\" changed to OFF");
                            _EnableEmailForwarding = false;
                        }
                        // Stores 1 for "now on" and 0 for "now off" (a cancelled click stays off),
                        // under the control's name.
                        TM.Config.Cloud.set_RegInt(controlName, state || CancelDefault ? 0 : 1);
                    }
                    break;
                case CheckToggleWrapper.CONTROL_NAME_REMINDER:
                    {
                        LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Calendar Reminders\" button");
                        if (Globals.TryLogin() == false)
                            return;
                        if (state == false)//turned on
                        {
                            bool _bidi = Globals.GeneralSettings.BidiMode.Equals("bdRightToLeft");
                            IntPtr owner = Connect.FindWindow(null, Application.ActiveExplorer().Caption);
                            // Same owner-window lookup as the forwarding case, but with the
                            // note_check dialog type.
                            Globals.TelemessageSharedDialogsObject.ShowCheckBoxDlg(TeleMessage.eWindowType.note_check, _bidi, null, null, (int)owner);
                            LoggerClass.LoggerObj.info("Outlook 2007: \"Calendar Reminders\" changed to ON");

                        }
                        else
                        {
                            LoggerClass.LoggerObj.info("Outlook 2007: \"Calendar Reminders\" changed to OFF");
                        }
                        // This case never cancels, so it stores 1 when turning on and 0 when
                        // turning off.
                        TM.Config.Cloud.set_RegInt(controlName, state ? 0 : 1);
                    }
                    break;
                case CheckToggleWrapper.CONTROL_NAME_EMAIL_REPLY:
                    //show email alert
                    {
                        //turn on
                        if (state == false)
                        {
                            // The target address defaults to the account's mail address. A stored
                            // forwarding address replaces it when one exists.
                            string FwMmsToAddress = accountMailAddress;
                            if (Globals.UserInternetSettings.FwMmsToAddress.Length > 0)
                            {
                                FwMmsToAddress = Globals.UserInternetSettings.FwMmsToAddress;
                                //fwd MMS error message // this is valid string for email
                                if (!Globals.UserInternetSettings.Error.Equals("Success"))
                                {
                                    MessageBox.Show(Globals.UserInternetSettings.ErrorDescription);
                                    CancelDefault = cancelBySelf = true;
                                    break;
                                }
                            }

                            // This is always 0 here, because the branch runs only when state is
                            // false. ShowEmail can change the address and valid through ref, and
                            // returns true if the dialog itself was cancelled.
                            int valid = state ? 1 : 0;
                            cancelBySelf = Globals.TelemessageSharedDialogsObject.ShowEmail(ref FwMmsToAddress, ref valid, null);
                            // The click is cancelled if the dialog was cancelled or valid is still
                            // 0. Example: ShowEmail returns false and sets valid to 1, so the
                            // toggle change stands and the edited address is saved.
                            if ((CancelDefault = (cancelBySelf || valid == 0)))
                                break;
                            Globals.UserInternetSettings.FwMmsToAddress = FwMmsToAddress;
                        }
                        else
                        //turn off
                        {
                            // Turning off records 0 under the control name and clears the
                            // forwarding address. Turning on writes nothing to the registry in
                            // this case.
                            TM.Config.Cloud.set_RegInt(controlName, state ? 0 : 1);
                            Globals.UserInternetSettings.FwMmsToAddress = "";
                        }
                        break;
                    }
                // Any other tag is handled as the charge-notification option. The dialog's
                // checkbox is set to the new value (!state), and the method returns without
                // writing to the registry.
                default:
                    {
                        LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Display charge notifications\" menu option");
                        if (state == true)//turned off
                            LoggerClass.LoggerObj.info("Outlook 2007: \"Display charge notifications\" changed to OFF");
                        else
                            LoggerClass.LoggerObj.info("Outlook 2007: \"Display charge notifications\" changed to ON");
                        Globals.TelemessageSharedDialogsObject.SetCheckBoxDlgState(eWindowType.charge_alert, !state);
                        return;
                    }
            }
        }

        /// <summary>
        /// Combo box changes from the command bars have no effect.
        /// </summary>
        private void _mmmngr_ComboBoxChanged(Microsoft.Office.Core.CommandBarComboBox Ctrl)
        {

        }
        /// <summary>
        /// Dispatches command-bar button clicks by the same Tag prefix that the toggle handler
        /// uses. Most menu items open a config window page only after a login check. Forgot Your
        /// Password, Product Demo and Help open their page directly, passing the stored user name
        /// and password.
        /// </summary>
        private void _mmmngr_ButtonClicked(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            string controlName = Ctrl.Tag.Substring(0, Ctrl.Tag.IndexOf("_Id"));
            DialogResult ret;
            bool _bidi;
            switch (controlName)
            {
                case MenuExeItems.NAME_MENUEXE_SENT_MESSAGES_STATUS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Sent Messages Status\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.SentMessagesStatus);
                    break;
                case MenuExeItems.NAME_MENUEXE_SET_PHONE_ORIGINATOR:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Set Phone Originator\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.CellularNumbers);
                    break;
                case MenuExeItems.NAME_MENUEXE_ACCOUNT_USAGE:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Account Usage\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.Usage);
                    break;
                case MenuExeItems.NAME_MENUEXE_SMS_MMS_SETTINGS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"SMS/MMS Settings\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.SMSMMSPage);
                    break;
                case MenuExeItems.NAME_MENUEXE_FAX_SETTINGS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Fax Settings\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.Fax);
                    break;
                case MenuExeItems.NAME_MENUEXE_VOICE_GREETING:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Voice Greeting\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.Voice);
                    break;
                case MenuExeItems.NAME_MENUEXE_FORWARDING_RULES:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Forwarding Rules\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.ForwardingRules);
                    break;
                case MenuExeItems.NAME_MENUEXE_BLOCKING_HOURS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Blocking Hours\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.BlockingHours);
                    break;
                case MenuExeItems.NAME_MENUEXE_USER_PROFILE:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"User Profile\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.UserProfile);
                    break;
                case MenuExeItems.NAME_MENUEXE_PURCHASE_CREDIT:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Purchase Credit\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.PurchaseCredit);
                    break;
                case MenuExeItems.NAME_MENUEXE_OPEN_SITE:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Open Site\" menu option");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.OpenSite);
                    break;
                case MenuExeItems.NAME_MENUEVENT_BULKSMS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Bulk SMS\" button");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.BulkSMS);
                    break;
                case MenuExeItems.NAME_MENUEVENT_BULKMMS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Bulk MMS\" button");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.BulkMMS);
                    break;
                case MenuExeItems.NAME_MENUEXE_FOREGOT_YOUR_PASSWORD:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Forgot Your Password\" menu option");
                    ConfigWindow.ShowConfigWindow(ConfigWindowTypes.Forgot_your_password, Globals.GeneralSettings.UserName, Globals.GeneralSettings.Password);
                    break;
                case MenuExeItems.NAME_MENUEXE_PRODUCT_DEMO:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Product Demo\" menu option");
                    ConfigWindow.ShowConfigWindow(ConfigWindowTypes.ProductPresentation, Globals.GeneralSettings.UserName, Globals.GeneralSettings.Password);
                    break;
                case MenuExeItems.NAME_MENUEXE_HELP:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Help\" menu option");
                    ConfigWindow.ShowConfigWindow(ConfigWindowTypes.Help, Globals.GeneralSettings.UserName, Globals.GeneralSettings.Password);
                    break;
                case MenuExeItems.NAME_MENUEXE_CONNECTION_SETTINGS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Connection Settings\" menu option");
                    DoMenuLocalSettings();
                    break;
                case CheckToggleWrapper.CONTROL_NAME_SMS:
                    LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Send SMS\" button");
                    SendSMSClicked();
                    break;
                case MenuExeItems.NAME_MENUEXE_CHANGE_ACCOUNT:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Change account/Login\" menu option");
                    DoMenuLogIn();
                    break;
                case MenuExeItems.NAME_MENUEXE_LOGOUT:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"Lock Account\" menu option");
                    // For right-to-left layouts the warning is shown with messageDirection, whose
                    // getter also updates the cached options. Only OK logs the user out.
                    _bidi = Globals.GeneralSettings.BidiMode.Equals("bdRightToLeft");
                    if (_bidi)
                        ret = MessageBox.Show(Cloud.get_IniString(Cloud.SECT_RESOURCES, "LogOffWarning"), Cloud.get_TmIniString(Cloud.SECT_STRINGS, "PluginAppName", "Warning"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, messageDirection);
                    else
                        ret = MessageBox.Show(Cloud.get_IniString(Cloud.SECT_RESOURCES, "LogOffWarning"), Cloud.get_TmIniString(Cloud.SECT_STRINGS, "PluginAppName", "Warning"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (ret == DialogResult.OK)
                    {
                        LoggerClass.LoggerObj.user("Outlook 2007: user confirmed the sign out");
                        Globals.TelemessageSharedUtilsObject.LogOut();
                    }
                    else
                    {
                        LoggerClass.LoggerObj.user("Outlook 2007: user canceled the sign out");
                        //do nothing
                    }
                    break;
                case MenuExeItems.NAME_MENUEXE_ABOUT:
                    LoggerClass.LoggerObj.user("Outlook 2007: user selected the \"About\" menu option");
                    DoMenuAbout();
                    break;
                case MenuExeItems.NAME_MENUEXE_OPTIONS:
                    MessageBox.Show(controlName, "Not Impemented yet");
                    break;
                case MenuExeItems.NAME_MENUEVENT_MMBOX:
                    LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Copy to Email\" button");
                    ConfigWindow.ShowConfigWindowIfLoggedIn(ConfigWindowTypes.MMBox);
                    break;
            }
        }

        /// <summary>
        /// After a successful login, opens a new mail item in a non-modal window; Display(false)
        /// returns at once.
        /// </summary>
        void SendSMSClicked()
        {
            if (Globals.TryLogin())
            {
                MailItem mi = (MailItem)Application.CreateItem(OlItemType.olMailItem);
                mi.Display(false);
            }
        }

        #endregion


        #region Command handlers

        /// <summary>
        /// Shows the shared login dialog with no owner window. Any exception is logged instead of
        /// reaching Office; DoMenuAbout and DoMenuLocalSettings follow the same pattern.
        /// </summary>
        private void DoMenuLogIn()
        {
            try
            {

                var test = Globals.GeneralSettings.RememeberMe;
                Globals.TelemessageSharedDialogsObject.ShowLogin(null);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error(ex);
            }
        }

        void DoMenuAbout()
        {
            try
            {
                Globals.TelemessageSharedDialogsObject.ShowAbout(null);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error(ex);
            }
        }

        void DoMenuLocalSettings()
        {
            try
            {
                Globals.TelemessageSharedDialogsObject.ShowConnectionSettings(null);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error(ex);
            }
        }
        #endregion

        #region RibbonLoaded


        /// <summary>
        /// Returns the ribbon markup stored as the "ribbonUI" resource string, without parsing it.
        /// GetCustomUI hands it to Office.
        /// </summary>
        private string RibbonXML
        {
            get
            {
                try
                {
                    return (GetFileContentFromResources("ribbonUI"));
                }
                catch (XmlException)
                {
                    MessageBox.Show("Error parsing XML");
                    throw;
                }
            }
        }
        /// <summary>
        /// Parses the "outlookUI" resource into a new XmlDocument on every read. Parse errors and
        /// any other failure show a message box and are rethrown to the caller.
        /// </summary>
        public System.Xml.XmlDocument OutlookXMLFile
        {
            get
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(GetFileContentFromResources("outlookUI"));
                    return doc;
                }
                catch (XmlException)
                {
                    MessageBox.Show("Error parsing toolbar XML.");
                    throw;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                    throw;
                }
            }
        }
        /// <summary>
        /// Reads a named string from the compiled resources
        /// "DalvoNix.Properties.Resources.resources". GetCallingAssembly is the assembly of the
        /// caller, so this works only when the caller is the assembly that holds that resource. The
        /// lookup ignores case, and a missing name returns null.
        /// </summary>
        private static string GetFileContentFromResources(string FileName)
        {
            System.IO.Stream s = Assembly.GetCallingAssembly().GetManifestResourceStream("DalvoNix.Properties.Resources.resources");
            ResourceSet rs = new ResourceSet(s);
            string content = rs.GetString(FileName, true);
            // Closing the set releases the resource stream; the string already read stays usable.
            rs.Close();
            return content;
        }

        #region IRibbonExtensibility Members

        /// <summary>
        /// Office calls this once per ribbon ID. Only IDs ending in ".Mail.Compose", the mail
        /// compose inspector, get the markup. Every other ribbon gets an empty string and keeps its
        /// standard layout.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            if (RibbonID.EndsWith(".Mail.Compose"))
            {
                return RibbonXML;
            }
            return "";
        }
        public Office.IRibbonUI RibbonUI
        {
            get { return myRibbonUI; }
        }
        private Office.IRibbonUI myRibbonUI;
        /// <summary>
        /// The constructor sets this to the newest instance. Static members use it to reach
        /// instance state.
        /// </summary>
        internal static Connect TheConnect;
        /// <summary>
        /// Keeps the ribbon object so later code can call Invalidate. Invalidate makes Office query
        /// the label, image, visibility and pressed callbacks again.
        /// </summary>
        public void OnRibbonLoaded(Office.IRibbonUI ribbon)
        {
            try
            {
                myRibbonUI = ribbon;
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonLoaded: " + ex.ToString());
            }
        }

        /// <summary>
        /// Shared image loader. GetControlImage uses it, and OnBeginShutdown releases it.
        /// </summary>
        static PICLOADERCOMLib.IPicLoader pic;


        #endregion

        #endregion

        #region IRibbonHandlers Members
        /// <summary>
        /// Get the image for the given control.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public stdole.IPictureDisp OnRibbonGetImage(Office.IRibbonControl RibbonControl)
        {
            // For the delay-delivery toggle, the control's Context, its inspector, is compared by
            // hash code with each open item's inspector. A match with delay delivery enabled gets
            // the checked icon. Every other case, including an error, loads the image named by the
            // control's Tag.
            try
            {
                if (RibbonControl.Id == "DelayDeliveryToggle")
                {
                    foreach (var item in myActiveItems.Values)
                    {
                        if (RibbonControl.Context.GetHashCode() == item.myMailItem.GetInspector.GetHashCode() && item.DelayDeliveryEnabled)
                        {
                            return GetControlImage("ico:i16_checked");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonGetImage: " + e.ToString());
                return GetControlImage(RibbonControl.Tag);
            }
            return GetControlImage(RibbonControl.Tag);
        }

        /// <summary>
        /// Loads the image named by tag into the shared loader and returns its transparent picture.
        /// Any failure returns null, so Office shows the control without an image.
        /// </summary>
        public static IPictureDisp GetControlImage(string tag)
        {
            try
            {
                pic.LoadImage(tag);
                return (IPictureDisp)pic.get_PictureTransparent(0xe1e1e0);
            }
            catch (Exception ex)
            {
            }
            return null;

        }

        /// <summary>
        /// Called when a button is pressed.
        /// </summary>
        /// <param name="RibbonControl">The control that is pressed.</param>
        public void OnRibbonTMAddresBookButton(Office.IRibbonControl RibbonControl)
        {
            // The inspector button callbacks share one pattern. The control's Context is the
            // inspector window, the indexer finds that window's MailItemMngr, and the call is
            // forwarded to it. A non-mail item, a missing manager or a failure inside the handler
            // is logged. Getters then fall back to an empty string or false.
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonTMAddresBookButton(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonTMAddresBookButton: " + ex.ToString());
            }
        }
        /// <summary>
        /// Used to determine is the specified TM button should be visible in the current context
        /// </summary>
        /// <param name="id">Button ID</param>
        /// <returns></returns>
        internal static bool ShouldControlBeVisible(string id)
        {
            // Ids ending in "Group" are matched against the group names, and all other ids against
            // the control names. Any id listed in neither switch is visible. Example: "FAXGroup"
            // follows FAXVisible, while "TMAddresBookButton", which is not listed, returns true.
            if (id.EndsWith("Group"))
                switch (id)
                {
                    case "EditGroup":
                        // The edit group stays visible if either MMS or the voice recorder is
                        // shown.
                        return Globals.MMSSettings.VisibleMMS || TM.Config.OutlookOnlySettings.InspectorSettings.ShowRecorder;
                    case "SettingsGroup":
                        return Globals.MMSSettings.VisibleMMS;
                    case "FAXGroup":
                        return Globals.GeneralSettings.FAXVisible;
                    case "VoiceGroup":
                        return Globals.GeneralSettings.VoiceVisible;
                    case "EMAILGroup":
                        return Globals.GeneralSettings.EMAILVisible;
                    case "TestGroup":
                        return Globals.GeneralSettings.TestVisible;

                }
            else
                switch (id)
                {
                    case "TMAccountBalanceButton":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowAccountBalance;
                    case "SMSCharactersCounterButton":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowCharCount;
                    case "Reply2Combo":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowReply2Combo;
                    case "TreatNumberAsCombo":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowTreatNumberAsCombo;
                    case "RecordVoiceButton":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowRecorder;
                    case "MMSComposer":
                        return Globals.MMSSettings.VisibleMMS;
                    case "TMSettingsButton":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowTMSettings;
                    case "DelayDeliveryToggle":
                        return TM.Config.OutlookOnlySettings.InspectorSettings.ShowDelayDelivery;
                }
            return true;
        }
        /// <summary>
        /// Get whether the control should be visible.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public bool OnRibbongetGetVisible(Office.IRibbonControl RibbonControl)
        {
            return ShouldControlBeVisible(RibbonControl.Id);


        }
        public void OnRibbonTMSettingsButton(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonTMSettingsButton(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonTMSettingsButton: " + ex.ToString());
            }
        }

        /// <summary>
        /// Get the number of items in the dropdown.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public int OnGetItemCount(Office.IRibbonControl RibbonControl)
        {
            // Office asks for the dropdown size through this callback. The counting itself sits in
            // a static method so that code without a control object can share it.
            return GetComboboxItemCount(RibbonControl.Id);
        }
        /// <summary>
        /// Reply2Combo always has three entries, matching the three labels in GetComboboxItemLabel.
        /// TreatNumberAsCombo has one entry per available device type. Any other id has none.
        /// </summary>
        internal static int GetComboboxItemCount(string id)
        {
            switch (id)
            {
                case "Reply2Combo":
                    return 3;
                case "TreatNumberAsCombo":
                    return Globals.AvailableDeviceTypesHash.Count;
            }
            return 0;
        }
        /// <summary>
        /// Get the label for an item in the dropdown control.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        /// <param name="index">The item index.</param>
        public string OnGetItemLabel(Office.IRibbonControl RibbonControl, int index)
        {
            return GetComboboxItemLabel(RibbonControl.Id, index);
        }
        internal static string GetComboboxItemLabel(string id, int index)
        {
            string[] deviceTypeArr;
            switch (id)
            {
                case "Reply2Combo":
                    switch (index)
                    {
                        case 0:
                            return _Reply2default;
                        case 1:
                            return _Reply2mobilel;
                        case 2:
                            return _Reply2email;
                    }
                    break;
                case "TreatNumberAsCombo":
                    // Device type values are copied, in the hash's enumeration order, into a
                    // five-slot array, and indexes 0 to 4 return the matching slot. Any other
                    // index falls through to an empty string, as does a Reply2Combo index above 2.
                    deviceTypeArr = new string[5];
                    Globals.AvailableDeviceTypesHash.Values.CopyTo(deviceTypeArr, 0);

                    switch (index)
                    {
                        case 0:
                            return deviceTypeArr.GetValue(0).ToString();
                        case 1:
                            return deviceTypeArr.GetValue(1).ToString();
                        case 2:
                            return deviceTypeArr.GetValue(2).ToString();
                        case 3:
                            return deviceTypeArr.GetValue(3).ToString();
                        case 4:
                            return deviceTypeArr.GetValue(4).ToString();
                    }
                    break;
            }
            return "";
        }
        /// <summary>
        /// Get the text shown in the control.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public string OnRibbonGetLabel(Office.IRibbonControl RibbonControl)
        {
            // The character counter label depends on the open message, so it comes from the
            // inspector's manager. All other labels come from static settings.
            if (RibbonControl.Id == "SMSCharactersCounterButton")
                return this.OnRibbonCharactersCounterGetLabel(RibbonControl);
            return GetControlLabel(RibbonControl.Id);
        }
        /// <summary>
        /// Labels are read from settings on every call. Unknown ids get an empty label, and the
        /// address book button has fixed text.
        /// </summary>
        internal static string GetControlLabel(string id)
        {
            switch (id)
            {
                case "SMSMMSCommonTab":
                    return TM.Config.OutlookOnlySettings.InspectorSettings.Ribbon.SMSMMSCommonTabLabel;
                case "TMAccountBalanceButton":
                    return Globals.GeneralSettings.AccountBalance;
                case "TMSettingsButton":
                    return _TMSettingsButton;
                case "Reply2Combo":
                    return _Reply2Combo;
                case "TreatNumberAsCombo":
                    return _TreatNumberAsCombo;
                case "TMAddresBookButton":
                    return "SMS/MMS Recipients";
                case "EditGroup":
                    return TM.Config.OutlookOnlySettings.InspectorSettings.Ribbon.EditGroupLabel;
                case "SettingsGroup":
                    return TM.Config.OutlookOnlySettings.InspectorSettings.Ribbon.SettingsGroupLabel;
                case "MMSComposer":
                    return TM.Config.OutlookOnlySettings.InspectorSettings.EditMMSButtonCaption;
                case "DelayDeliveryToggle":
                    return TM.Config.OutlookOnlySettings.InspectorSettings.DelayDeliveryLabel;
                case "RecordVoiceButton":
                    return TM.Config.OutlookOnlySettings.InspectorSettings.AddRecordingCaption;
                default:
                    return "";
            }
        }
        /// <summary>
        /// Get the SuperTip for the given control.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public string OnRibbonGetSuperTip(Office.IRibbonControl RibbonControl)
        {
            return GetControlToolTipText(RibbonControl.Id);
        }
        /// <summary>
        /// Get the SuperTip for the given control based on the id (to use for static context, i.e sendMenuItems)
        /// </summary>
        /// <param name="id">Control's ID</param>
        public static string GetControlToolTipText(string id)
        {
            // Each tip is read from the Outlook ini resources. Only the delay-delivery tip has
            // non-empty fallback text, so any other missing entry gives an empty tip.
            switch (id)
            {
                case "SMSCharactersCounterButton":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "CharCounterButtonHint", "");
                case "TMAccountBalanceButton":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "UsageBtnHint", "");
                case "Reply2Combo":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "ReplyToHint", "");
                case "TreatNumberAsCombo":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "DefaultResolvingHint", "");
                case "MMSComposer":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "EditMMSButtonHint", "");
                case "DelayDeliveryToggle":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "DelayDeliveryHint", "Set time for delivering the message in the future");
                case "RecordVoiceButton":
                    return Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "AddRecordingHint", "");
                default:
                    return "";
            }
        }
        /// <summary>
        /// Returns the character count text from the inspector's MailItemMngr. Errors are logged
        /// and give an empty label.
        /// </summary>
        public string OnRibbonCharactersCounterGetLabel(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                return (this[curInspector].GetCharCount());
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonCharactersCounterGetLabel: " + ex.ToString());
            }
            return "";
        }
        /// <summary>
        /// Called when the dropdown selection has changed.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        /// <param name="text">The selected text.</param>
        public void OnRibbonReply2ComboChange(Office.IRibbonControl RibbonControl, string text)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonReply2ComboChange(RibbonControl, text);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonReply2ComboChange: " + ex.ToString());
            }
        }
        /// <summary>
        /// Get the text shown in the control.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public string OnRibbonReply2ComboGetText(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                return this[curInspector].OnRibbonReply2ComboGetText(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonReply2ComboGetText: " + ex.ToString());
            }
            return "";
        }

        public void OnRibbonTreatNumbersAsChange(Office.IRibbonControl RibbonControl, string text)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonTreatNumbersAsChange(RibbonControl, text);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonTreatNumbersAsChange: " + ex.ToString());
            }
        }
        /// <summary>
        /// Get the text shown in the control.
        /// </summary>
        /// <param name="RibbonControl">The ribbon control object.</param>
        public string OnRibbonTreatNumbersAsGetText(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                return this[curInspector].OnRibbonTreatNumbersAsGetText(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonTreatNumbersAsGetText: " + ex.ToString());
            }
            return "";
        }

        public void OnRibbonComposeMMSButton(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonComposeMMSButton(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonComposeMMSButton: " + ex.ToString());
            }
        }
        public void OnRibbonRecordVoiceButton(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonRecordVoiceButton(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonRecordVoiceButton: " + ex.ToString());
            }
        }
        public void OnRibbonCharactersCounterButton(Office.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonCharactersCounterButton(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonCharactersCounterButton: " + ex.ToString());
            }
        }

        /// <summary>
        /// After the toggle is forwarded, the whole ribbon is invalidated. OnRibbonGetImage and
        /// OnRibbonDelayDeliveryGetPressed then run again and show the new state.
        /// </summary>
        public void OnRibbonDelayDeliveryToggle(Microsoft.Office.Core.IRibbonControl RibbonControl, bool Pressed)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                this[curInspector].OnRibbonDelayDeliveryToggle(RibbonControl, Pressed);
                myRibbonUI.Invalidate();
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonDelayDeliveryToggle: " + ex.ToString());
            }
        }

        /// <summary>
        /// Falls back to not pressed if the manager lookup or its getter fails.
        /// </summary>
        public bool OnRibbonDelayDeliveryGetPressed(Microsoft.Office.Core.IRibbonControl RibbonControl)
        {
            try
            {
                var curInspector = RibbonControl.Context as Microsoft.Office.Interop.Outlook.Inspector;
                return this[curInspector].OnRibbonDelayDeliveryGetPressed(RibbonControl);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnRibbonDelayDeliveryGetPressed: " + ex.ToString());
            }
            return false;
        }
        #endregion

        #region IDTExtensibility2 Members
        /// <summary>
        /// Runs when the garbage collector finalizes the instance and logs the close. Its timing is
        /// not tied to Outlook shutdown.
        /// </summary>
        ~Connect()
        {
            LoggerClass.LoggerObj.info("*************** Outlook 2007 Plugin Closed ***************");
        }

        public Microsoft.Office.Interop.Outlook.Application Application { get { return myApplicationObject; } }
        /// <summary>
        /// Managers are keyed by the mail item's GetHashCode. Entries are stored and removed under
        /// MailItemMngr.HashCode, so that value must equal the item's hash for this lookup to find
        /// them. A null item throws here, and an unknown hash throws from the SortedList.
        /// </summary>
        public MailItemMngr this[MailItem mailItem]
        {
            get
            {
                if (mailItem == null) throw new Exception("Ol.MailItem mailItem == null");
                return myActiveItems[mailItem.GetHashCode()];
            }
        }
        public MailItemMngr this[Inspector inspector]
        {
            get
            {
                // An item that is not a MailItem becomes null, which the mail-item indexer rejects
                // with an exception.
                MailItem mailItem = inspector.CurrentItem as MailItem;
                return this[mailItem];
            }
        }
        /// <summary>
        /// Handles a manager's Item_Closed event. It removes the manager so closed windows do not
        /// stay in myActiveItems.
        /// </summary>
        private void myMail_Item_Closed(MailItemMngr sender)
        {
            myActiveItems.Remove(sender.HashCode);
        }
        /// <summary>
        /// Managers for open compose windows. myInspectors_NewInspector adds them, and
        /// myMail_Item_Closed removes them.
        /// </summary>
        private SortedList<int, MailItemMngr> myActiveItems = new SortedList<int, MailItemMngr>();
        #region private variable declarations
        private Microsoft.Office.Interop.Outlook.Application myApplicationObject;
        private object myAddInInstance;
        private Inspectors myInspectors;
        /// <summary>
        /// ManageTelesentFolder sets this to the sent-messages folder it finds or creates.
        /// </summary>
        protected Microsoft.Office.Interop.Outlook.MAPIFolder telesentFolder;
        #endregion
        /// <summary>
        /// Each construction replaces TheConnect and increments count.
        /// </summary>
        public Connect()
        {
            TheConnect = this;
            count++;
        }

        bool CheckOutlookVersion()
        {
            // The major version is the text before the first dot. "12.0.6600.1000" gives 12, so
            // the result is false; "11.0.8000" gives 11, so the result is true and is logged. A
            // version string without a dot makes Substring throw.
            short outlookMajorVersion = short.Parse(myApplicationObject.Version.Substring(0, myApplicationObject.Version.IndexOf('.')));
            if (outlookMajorVersion < 12)
                LoggerClass.LoggerObj.debug("Outlook is old");
            return outlookMajorVersion < 12;
        }

        /// <summary>
        /// Converts folders names string into a list of strings
        /// </summary>
        /// <returns>The list of monitored folders names</returns>
        public List<string> GetFoldersNames()
        {
            // Reads the registry value "ManagedFolders" as a semicolon-separated list. Example:
            // "Inbox;Inbox\News;;" gives ["Inbox", "Inbox\News"]. Empty entries are dropped and
            // duplicates are kept.
            string FoldersNames = Cloud.get_RegString("ManagedFolders", "");
            string[] FoldersSplitted = FoldersNames.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            List<string> resultFiltered = new List<string>();
            foreach (string folderName in FoldersSplitted)
            {
                resultFiltered.Add(folderName);
            }
            return resultFiltered;
        }

        /// <summary>
        /// Gets folder object from a string containing its path.
        /// Path: Inbox > facebook  ==>  MAPIFolder object of facebook
        /// </summary>
        /// <param name="FolderPath">Folder path</param>
        /// <returns>MAPIFolder object of the given path</returns>
        public MAPIFolder GetFolderObjectFromFolderPath(string FolderPath)
        {
            // Get the root folder.
            try
            {
                // The Inbox's parent is the root of the default store, so paths are relative to
                // it. For "Inbox\facebook" the walk takes root.Folders["Inbox"], then that
                // folder's Folders["facebook"]. Any failing segment is logged and the method
                // returns null.
                var rootFOlder = myApplicationObject.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Parent as MAPIFolder;
                // Split the path, the first always is the root folder.
                string[] splitPath = FolderPath.Split("\\".ToCharArray());
                MAPIFolder currentFolder = rootFOlder;
                MAPIFolder foundFolder = null;
                for (int i = 0; i < splitPath.Length; i++)
                {
                    // Get the sub folder.
                    foundFolder = currentFolder.Folders[splitPath[i]];
                    // Use the sub folder as the root folder.
                    currentFolder = foundFolder;
                }
                return foundFolder;
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error when trying to get folder object of " + FolderPath + ", with the exception: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// This function manages the MAPIFolder telesentFolder variable and create new folder if not exist
        /// </summary>
        private void ManageTelesentFolder()
        {
            // Runs only when the sent folder is set visible. The folder name comes from
            // TelesentFolderName, with Distribution filling its {0} placeholder. The folder is
            // looked for under the default store root (the parent of Deleted Items), then under
            // Sent Items, and is created if neither lookup succeeds. The result always gets its
            // web view URL set and turned on before being stored in telesentFolder.
            if (Globals.GeneralSettings.ButtonVisibility.TelesentFolderVisible)
            {
                //Get the default store
                var DefaultStorage = myApplicationObject.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).Parent as MAPIFolder;
                var SeconderyStorage = myApplicationObject.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                MAPIFolder folder = null;
                // A null store is only logged. The lookup below then throws, and the search moves
                // to Sent Items.
                if (DefaultStorage == null)
                    LoggerClass.LoggerObj.error("Error getting default store");
                string telemessageSentFolderName = string.Format(Globals.GeneralSettings.TelesentFolderName, Globals.GeneralSettings.Distribution);
                try
                {
                    // The catch blocks treat a throwing lookup as "not found"; this moves the
                    // search to the next location.
                    folder = DefaultStorage.Folders[telemessageSentFolderName];
                }
                catch (System.Exception)
                {
                    LoggerClass.LoggerObj.debug("Our folder does not exist under the default store");
                    try
                    {
                        folder = SeconderyStorage.Folders[telemessageSentFolderName];
                        if (folder.WebViewOn == false)
                            LoggerClass.LoggerObj.debug("Our folder does not exist under the second store");
                    }
                    catch (System.Exception) { }
                }
                if (folder == null)
                    folder = CreateTelesentFolder(DefaultStorage, SeconderyStorage, telemessageSentFolderName);
                folder.WebViewURL = Globals.GeneralSettings.TelesentFolderURL;
                folder.WebViewOn = true;
                telesentFolder = folder;
            }
        }

        /// <summary>
        /// Creating the Telesent folder
        /// </summary>
        /// <param name="defaultStore">Here we attempt to create the folder</param>
        /// <param name="seconderyStore">When we can't create under the defaultstore</param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private MAPIFolder CreateTelesentFolder(MAPIFolder defaultStore, MAPIFolder seconderyStore, string folderName)
        {
            // Creation tries the default store first. If that throws, the folder is created under
            // the secondary folder, and a failure there propagates to the caller.
            LoggerClass.LoggerObj.debug("Didn't find any");
            MAPIFolder folder;
            try
            {
                folder = defaultStore.Folders.Add(folderName,
                                                              System.Type.Missing);
                LoggerClass.LoggerObj.debug("created the sent telemessage folder under default store");
            }
            catch (System.Exception)
            {
                folder = seconderyStore.Folders.Add(folderName,
                                                              System.Type.Missing);
                LoggerClass.LoggerObj.debug("created the sent telemessage folder under secondary store");

            }
            return folder;
        }

        /// <summary>
        /// Required by IDTExtensibility2; changes to the add-in list need no handling.
        /// </summary>
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        internal DirectoryInfo CreateTempDir()
        {

            // Each call makes a new, uniquely named folder under %AppData%\Telemessage\MMS,
            // creating any missing parent folders. The folder is recorded so DeleteTempDirs
            // removes it at shutdown.
            DirectoryInfo dir = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Telemessage\\MMS\\" + Guid.NewGuid());
            // The list is shared with DeleteTempDirs under this same lock.
            lock (tempdirs)
            {
                tempdirs.Add(dir);
            }
            return dir;
        }

        /// <summary>
        /// Builds the add-in's explorer UI for each newly opened explorer window.
        /// </summary>
        private void Explorers_NewExplorer(Microsoft.Office.Interop.Outlook.Explorer Explorer)
        {
            CreateExplorerGUI(Explorer);
        }

        /// <summary>
        /// Raised when a new item added to the TArgetFolder
        /// </summary>
        /// <param name="Item">New Added item</param>
        private void ForwardedFolder_ItemAdd(object Item)
        {
            LoggerClass.LoggerObj.debug("ForwardedFolder_ItemAdd event started");
            try
            {
                var mailItem = Item as MailItem;
                //If the added object is not mail item
                if (mailItem == null)
                {
                    LoggerClass.LoggerObj.debug("Not a MailItem!");
                    return;
                }
                // Converts the full folder path to one relative to its store: \\Mailbox\Inbox\News
                // becomes Inbox\News, the form stored in ManagedFolders. The list is reread for
                // every item, so a registry change applies to the next message.
                var mailParentFolder = mailItem.Parent as MAPIFolder;
                string folderPath = mailParentFolder.FolderPath.Replace("\\\\" + mailParentFolder.Store.DisplayName + "\\", "");
                if (!GetFoldersNames().Contains(folderPath))
                {
                    LoggerClass.LoggerObj.debug("Folder " + folderPath + " should not be monitored, exiting event");
                    return;
                }
                // Only items in monitored folders reach notification processing. Errors are logged
                // so the Outlook event is not disrupted.
                Notifications.processNewMail(Item);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error processing new mail", ex);
            }
        }

        /// <summary>
        /// Removes the first attachment that IsSecurityAttachment accepts, then saves.
        /// </summary>
        private void SentItems_ItemAdd(object Item)
        {
            MailItem mi = Item as MailItem;


            if (mi == null)
                return;

            // Returning right after the first deletion stops enumerating the attachment collection
            // that the delete has just changed. Save persists the removal.
            foreach (Attachment attch in mi.Attachments)
            {
                if (IsSecurityAttachment(attch))
                {
                    attch.Delete();
                    mi.Save();
                    return;
                }
            }
        }

        /// <summary>
        /// File names are matched exactly and case-sensitively against the semicolon-separated
        /// setting. With "a.dat;b.dat", "b.dat" matches and "B.dat" does not.
        /// </summary>
        private bool IsSecurityAttachment(Attachment attch)
        {
            return Array.IndexOf(Properties.Settings.Default.AllSecurityAttachmentNames.Split(';'), attch.FileName) >= 0;
        }

        /// <summary>
        /// Non-mail items are sent unchanged. A mail item goes to its manager, which can set Cancel
        /// to stop the send. A mail item with no registered manager makes the indexer throw.
        /// </summary>
        void myApplicationObject_ItemSend(object Item, ref bool Cancel)
        {
            MailItem currMailItem = Item as MailItem;
            if (currMailItem == null) return;

            var item = this[currMailItem];
            item.OnClickSend(ref Cancel);
            return;
        }

        public string GetOperatingSystemName() 
        {           
            // Builds a display string from the platform and version: the Windows name, then any
            // service pack, then a bitness suffix, then the full version in parentheses.
            string operatingSystemName = null;
            System.OperatingSystem os_info = System.Environment.OSVersion;
            switch (os_info.Platform) 
            {
                // NT versions are mapped by major and minor number. An unlisted minor under majors
                // 5, 6 or 10 leaves the name null, which the concatenations below treat as empty.
                case System.PlatformID.Win32NT:
                    switch(os_info.Version.Major)
                    {
                        case 3:
                            operatingSystemName = "Windows NT 3.51";
                            break;
                        case 4: 
                            operatingSystemName = "Windows NT 4.0";
                        break;
                        case 5:
                            switch(os_info.Version.Minor)
                            {
                                case 0:
                                    operatingSystemName = "Windows 2000";
                                    break;
                                case 1:
                                    operatingSystemName = "Windows XP";
                                    break;
                                case 2:
                                    operatingSystemName = "Windows Server 2003";
                                    break;
                            }
                            break;
                        case 6:
                            switch (os_info.Version.Minor)
                            {
                                case 0:
                                    operatingSystemName = "Windows Vista";
                                    break;
                                case 1:
                                    operatingSystemName = "Windows 7";
                                   break;
                                case 2:
                                    operatingSystemName = "Windows 8";
                                    break;
                                case 3:
                                    operatingSystemName = "Windows 8.1";
                                    break;
                            }
                        break;
                        case 10:
                            switch (os_info.Version.Minor)
                            {
                                case 0:
                                    operatingSystemName = "Windows 10";
                                    break;
                            }
                            break;
                        default:
                            operatingSystemName = "Unknown Win32NT Windows";
                            break;
                    }
                    break;
                // Win32Windows releases are told apart by minor version only.
                case System.PlatformID.Win32Windows:
                    switch (os_info.Version.Minor)
                    {
                        case 0:
                            operatingSystemName = "Windows 95";
                            break;
                        case 10:
                            if (os_info.Version.Revision.ToString() == "2222A")
                                operatingSystemName = "Windows 98 Second Edition";
                            else
                                operatingSystemName = "Windows 98";
                            break;
                        case 90:
                            operatingSystemName = "Windows ME";
                            break;
                        default:
                            operatingSystemName = "Unknown Win32 Windows";
                            break;
                    }
                    break;
                // Win32S and WinCE get no name.
                case System.PlatformID.Win32S:
                    break;
                case System.PlatformID.WinCE:
                    break;
            }

            // A service pack string that is empty but not null still adds a trailing space.
            if (os_info.ServicePack != null)
                operatingSystemName = operatingSystemName + " " + os_info.ServicePack;

            // Bitness is inferred from the install folder: a path containing "(x86)" is taken as
            // 64-bit Windows. Example: Windows 7 with "Service Pack 1", installed under Program
            // Files (x86), gives "Windows 7 Service Pack 1 x64 (6.1.7601.65536)".
            if (Cloud.TMInstallDir.Contains("(x86)"))
                operatingSystemName += " x64";
            else
                operatingSystemName += " x32";
            return operatingSystemName + String.Format(" ({0})", os_info.Version);
        }

        /// <summary>
        /// Releases the shared image loader's COM reference, then removes the temporary directories
        /// made by CreateTempDir.
        /// </summary>
        public void OnBeginShutdown(ref System.Array custom)
        {
            if (Marshal.IsComObject(pic)) Marshal.ReleaseComObject(pic);
            DeleteTempDirs();
        }

        /// <summary>
        /// Deletes each directory recursively. A failure is logged and the remaining directories
        /// are still tried. The list itself is not cleared.
        /// </summary>
        private void DeleteTempDirs()
        {
            lock (tempdirs)
            {
                foreach (DirectoryInfo dir in tempdirs)
                {
                    try
                    {
                        dir.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        LoggerClass.LoggerObj.debug(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a MailItemMngr, keyed by its hash, for each opened mail item that has not been
        /// sent. It subscribes to the manager's close event so the entry is removed later. Reopened
        /// sent mail is skipped, so ribbon callbacks and ItemSend find no manager for it. Non-mail
        /// inspectors are released at once.
        /// </summary>
        private void myInspectors_NewInspector(Microsoft.Office.Interop.Outlook.Inspector Inspector)
        {
            try
            {
                MailItem mailItem = Inspector.CurrentItem as MailItem;
                if (mailItem != null)
                {
                    if (mailItem.Sent) return;//this new mail item is a reopened sent mail
                    MailItemMngr mailItemMngr = new MailItemMngr(this, mailItem);
                    mailItemMngr.Item_Closed += new MailItemMngrEventHandler(myMail_Item_Closed);
                    myActiveItems[mailItemMngr.HashCode] = mailItemMngr;

                    // Invalidating makes Office query the ribbon callbacks again, so the new
                    // window's controls read their state from its manager.
                    if (myRibbonUI != null)
                    {
                        myRibbonUI.Invalidate();
                    }
                }
                else if (Marshal.IsComObject(Inspector))
                    Marshal.ReleaseComObject(Inspector);

            }
            catch (Exception ex)
            {
                // Errors are logged and also shown to the user.
                LoggerClass.LoggerObj.error(ex);
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Passes each Outlook reminder to the notification code and logs any failure.
        /// </summary>
        private void myApplicationObject_Reminder(object Item)
        {
            try
            {
                Notifications.processReminder(Item);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error processing reminder", ex);
            }
        }
        //Used to get notified with new mail, and treat it as new mail if its from the correct user
        private void myApplicationObject_NewMailEx(string EntryIDCollection)
        {
            // Outlook passes the new items' entry IDs as one comma-separated string. Each ID is
            // resolved in the current session and processed on its own, so a failing ID only logs
            // an error while the rest continue.
            string[] EntryIDs = EntryIDCollection.Split(",".ToCharArray());
            object Item;
            foreach (string entryid in EntryIDs)
            {
                try
                {
                    Item = myApplicationObject.Session.GetItemFromID(entryid, null);
                    Notifications.processNewMail(Item);
                }
                catch (Exception ex
                    )
                {
                    LoggerClass.LoggerObj.error("Error processing new mail", ex);
                }
            }
        }
        /// <summary>
        /// Directories made by CreateTempDir; all access locks this list.
        /// </summary>
        private List<DirectoryInfo> tempdirs = new List<DirectoryInfo>();


        #endregion
    }
}
