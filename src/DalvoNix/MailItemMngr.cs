/*
 * Manages one Outlook compose window for the add-in: it builds a command-bar toolbar for
 * inspectors without a ribbon, serves the ribbon and toolbar callbacks, keeps a character and
 * SMS-count label current, checks recipients and limits, and hands the send to TMSender. Toolbar
 * buttons and combo boxes are bound by reflection to the same public OnRibbon handlers the ribbon
 * uses, so both paths change the same instance state: Reply2Mode, DelayDeliveryEnabled, TempDir
 * and the dialog fields. On Send, OnClickSend checks for open windows, service recipients, login
 * and BeforeSend subscribers. It then saves the item, expands any .tmmms container into parts,
 * sends, deletes TempDir and closes the inspector. Dialog fields are guarded by Monitor on the
 * instance, and the active flag is shared with the counter thread through Interlocked.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Collections.Generic;

using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using stdole;
using TeleMessage;
using XMLMessageLib;
using TM.WebAccess;
using MMSSenderLib;
using TM.Config;
using System.Text.RegularExpressions;

namespace DalvoNix
{
    public partial class MailItemMngr : IRibbonHandlers, ITMInspectorToolbarHandler, IDisposable, IComparable, IComparable<MailItemMngr>
    {
        /// <summary>
        /// Special insert-after handles for SetWindowPos, as defined by the Win32 API: top of the Z
        /// order, topmost, and removal of topmost status.
        /// </summary>
        private static readonly IntPtr HWND_TOP = new System.IntPtr(0);
        private static readonly IntPtr HWND_TOPMOST = new System.IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new System.IntPtr(-2);
        /// <summary>
        /// SetWindowPos flags. Combining NOSIZE, NOMOVE and SHOWWINDOW means the calls below change
        /// only the Z order and visibility, never the size or position.
        /// </summary>
        private const UInt32 SWP_NOSIZE = 0x0001;
        private const UInt32 SWP_NOMOVE = 0x0002;
        private const UInt32 SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// Appended to each toolbar control's parameter string. For example, control id X in
        /// inspector 3 gets the parameter "X_Id=3", which keeps controls from different compose
        /// windows apart.
        /// </summary>
        private int inspectorId;
        private static int InspectorCount = 0;

        /// <summary>
        /// Win32 top-level window lookup. It is called with a null class name and a window caption,
        /// so the first window whose title matches exactly is returned, or IntPtr.Zero if none
        /// matches.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr FindWindow(string ClassName, string WindowText);

        /// <summary>
        /// Used here only to restack windows. The x, y, cx and cy arguments are ignored because
        /// NOSIZE and NOMOVE are passed.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd,
          IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// The mail being composed. Every attachment change, count and send goes through this item.
        /// </summary>
        internal Outlook.MailItem myMailItem;
        public Outlook.InspectorClass myInspector;
        public readonly Connect PlugIn;
        private object myMissing;
        /// <summary>
        /// Both threads are aborted in the inspector's close handler before Dispose runs.
        /// </summary>
        private Thread UserWebSettings;
        private Thread Charcounter;
        /// <summary>
        /// 1 while the inspector is active and 0 otherwise. It is a long so that Interlocked.Read
        /// and CompareExchange can share it between the UI thread and the counter thread.
        /// </summary>
        private long IsActive;
        /// <summary>
        /// Used only for its RibbonUI, to invalidate controls so the ribbon re-reads their labels.
        /// </summary>
        private readonly Connect ConnectObj;

        private Outlook.InspectorEvents_10_Event InspectorsEvts;
        private Outlook.ItemEvents_10_Event ItmsEvts;
        /// <summary>
        /// Backing delegate for the Item_Closed event.
        /// </summary>
        private MailItemMngrEventHandler itemClosed;

        /// <summary>
        /// The .tmmms container last attached. When it is set, the embedded composer reopens it; it
        /// is cleared when the composer closes without saving.
        /// </summary>
        private FileInfo MmsSMILFile;
        /// <summary>
        /// Non-null while the embedded MMS composer form is open. Send, the delay toggle and the
        /// recorder refuse to proceed while it is set.
        /// </summary>
        private MMSAddMutlimediaForm AddMutlimedia;
        private MMSSenderLib.IMMSDialogWrapper MMSDialog;
        /// <summary>
        /// Non-null while a delay-delivery form is tracked. Its close handler clears it, and
        /// CheckForOpenDialogs blocks sending while it is set.
        /// </summary>
        private DelayDeliveryForm DelayDelivery;
        /// <summary>
        /// When this is true, SendMessageToTM schedules the message for dtDeliverDateTime, which is
        /// treated as local time and converted to UTC at send.
        /// </summary>
        public bool DelayDeliveryEnabled;
        public DateTime dtDeliverDateTime;
        /// <summary>
        /// Working folder for the MMS container, MMS parts and voice recordings. OnClickSend
        /// deletes it recursively after the send step.
        /// </summary>
        internal DirectoryInfo TempDir;
        /// <summary>
        /// Reply-to mode passed to TMSender. It is set by Reply2ComboChange and Reply2ComboGetVal.
        /// </summary>
        internal XMLMessageLib.tReplyTo Reply2Mode;
        private TMSender senderObj;
        private MMSSenderLib.IRecorderDialogWrapper RecorderDialog;

        /// <summary>
        /// One split calculator shared by all instances, created on first use by
        /// CalculateNumberOfSMSMessages.
        /// </summary>
        private static TeleMessage.SplitClaculator splitter = null;
        /// <summary>
        /// These backing fields are static, so the Reply To and Treat Numbers As choices are shared
        /// by every compose window. An empty string means no value has been loaded yet.
        /// </summary>
        private static string __Reply2ComboGetText = "";
        private static string __TreatNumbersAsGetText = "";

        /// <summary>
        /// Raised before sending. A subscriber sets Cancel to true to stop the send.
        /// </summary>
        internal delegate void BeforeSendEventHandler(Outlook.MailItem item, ref bool Cancel);

        /// <summary>
        /// Builds the inspector command bar from the same custom UI XML the ribbon uses. Any
        /// existing bar with the same name is deleted first, so repeated calls do not stack
        /// toolbars. The bar stays hidden while it is filled and is shown afterwards. The clipboard
        /// is saved around the build because button faces are pasted through it.
        /// </summary>
        public void CreateOutlook2003Toolbars()
        {
            string s = Connect.TheConnect.GetCustomUI(".Mail.Compose");
            XmlDocument Doc = new XmlDocument();

            TM.LoggerClass.LoggerObj.debug("CreateOutlook2003Toolbars():Got XML string");
            // LoadXml throws on malformed XML, and that exception leaves this method before any
            // toolbar is created.
            Doc.LoadXml(s);
            TM.LoggerClass.LoggerObj.debug("CreateOutlook2003Toolbars():Got XML obj");

            // The ribbon XML elements live in the customui namespace, so the XPath must use a
            // prefix bound to it. Without the prefix the query would match nothing.
            XmlNamespaceManager nsmanager = new XmlNamespaceManager(Doc.NameTable);
            nsmanager.AddNamespace("ms",
                "http://schemas.microsoft.com/office/2006/01/customui");
            // Only the tabs element is used. If it is absent, MainElement is null and
            // CreateToolbarControls fails with a NullReferenceException.
            XmlNode MainElement = Doc.SelectSingleNode("/ms:customUI/ms:ribbon/ms:tabs", nsmanager);
            TM.LoggerClass.LoggerObj.debug(string.Format("CreateOutlook2003Toolbars():Got Mainelement = {0}", (MainElement == null)));

            foreach (Office.CommandBar bar in myInspector.CommandBars)
            {
                if (bar.Name == "TelemessageToolbar")
                {
                    bar.Delete();
                }
            }

            // CommandBars.Add takes a name, a position, a menu-bar flag and a temporary flag.
            // Passing true as the last argument makes the bar temporary, so Office does not keep
            // it after the application closes.
            Office.CommandBar ourBar = (Office.CommandBar)myInspector.CommandBars.Add(
                "TelemessageToolbar", Office.MsoBarPosition.msoBarTop,
                Type.Missing, true);
            TM.LoggerClass.LoggerObj.debug(string.Format("CreateOutlook2003Toolbars():Created toolbar = {0}", (ourBar == null)));
            ourBar.Name = "TelemessageToolbar";
            ourBar.Visible = false;

            // Button faces are set through the clipboard inside CreateToolbarControls, so the
            // user's clipboard contents are captured here and put back in the finally block.
            System.Windows.Forms.IDataObject oldClipboard = Clipboard.GetDataObject();
            try
            {
                CreateToolbarControls(MainElement, ourBar);

            }
            finally
            {
                // An empty clipboard reads back as null under Mono, and null cannot be set.
                if (oldClipboard != null)
                    Clipboard.SetDataObject(oldClipboard);
            }
            TM.LoggerClass.LoggerObj.debug("CreateOutlook2003Toolbars():Finished CreateToolbarControls");
            // The bar is shown only after all controls exist. If the build throws, the bar stays
            // hidden.
            ourBar.Visible = true;

        }
        /// <summary>
        /// Walks the XML as tab, then group, then control. Comment nodes are skipped, and any other
        /// unexpected element name throws, aborting the build. A group hidden by
        /// ShouldControlBeVisible is skipped with all its controls. The first control of each
        /// visible group gets BeginGroup, which draws a separator before it.
        /// </summary>
        private void CreateToolbarControls(XmlNode MainElement, Office.CommandBar ourBar)
        {
            TM.LoggerClass.LoggerObj.debug("CreateToolbarControls():start");
            TM.LoggerClass.LoggerObj.debug(string.Format("CreateToolbarControls():Got {0} Tabs", MainElement.ChildNodes.Count));
            foreach (XmlNode Child in MainElement.ChildNodes)
            {
                if (Child.NodeType == XmlNodeType.Comment)
                    continue;
                if (Child.Name != "tab")
                    throw (new Exception("expecting a tab"));

                TM.LoggerClass.LoggerObj.debug(string.Format("CreateToolbarControls():Got {0} Groups", Child.ChildNodes.Count));
                foreach (XmlNode Group in Child.ChildNodes)
                {
                    if (Group.NodeType == XmlNodeType.Comment)
                        continue;
                    if (Group.Name != "group")
                        throw (new Exception("expecting a group"));
                    // A group without an id attribute makes the indexer return null, and reading
                    // Value then throws a NullReferenceException.
                    if (!Connect.ShouldControlBeVisible(Group.Attributes["id"].Value))
                    {
                        TM.LoggerClass.LoggerObj.debug(string.Format("CreateToolbarControls():Group {0} Disabled", Group.Attributes["id"].Value));
                        continue;
                    }
                    // Reset for each group so that exactly the first control added in the group
                    // starts a separator.
                    bool FirstInGroup = true;
                    TM.LoggerClass.LoggerObj.debug(string.Format("CreateToolbarControls():Got {0} Buttons", Group.ChildNodes.Count));
                    foreach (XmlNode Button in Group.ChildNodes)
                    {
                        if (Button.NodeType == XmlNodeType.Comment)
                            continue;

                        // Every control must have an id. It keys the caption, tooltip, visibility
                        // and combo items fetched from Connect.
                        string s_id = Button.Attributes["id"].Value;
                        TM.LoggerClass.LoggerObj.debug("Processing " + s_id);

                        string image_mso = "";
                        // Caption and tooltip come from Connect by id, not from the XML label
                        // attributes.
                        string Caption = Connect.GetControlLabel(s_id);
                        string ToolTipText = Connect.GetControlToolTipText(s_id);
                        bool Visible = Connect.ShouldControlBeVisible(s_id);

                        // The tag attribute holds the image name. When it is missing, the indexer
                        // returns null, reading Value throws, the empty catch swallows it, and the
                        // button is drawn caption-only.
                        try
                        {
                            image_mso = Button.Attributes["tag"].Value;

                        }
                        catch { }

                        Office.CommandBarControl CommandControl;
                        switch (Button.Name)
                        {
                            case "button":
                            case "toggleButton":
                                {
                                    // Both button and toggleButton become plain command-bar
                                    // buttons. A toggle's state is not drawn; it is handled by the
                                    // click handler passing a pressed value.
                                    CommandControl =
                                        ourBar.Controls.Add(Office.MsoControlType.msoControlButton, 1,
                                            s_id + "_Id=" + inspectorId.ToString(),
                                            Type.Missing, true);
                                        SetControlCommonPropeties(Caption,
                                            ToolTipText, Visible, CommandControl);
                                    TM.LoggerClass.LoggerObj.debug("Created a button for " + s_id);

                                    Office.CommandBarButton CommandButton = CommandControl as Office.CommandBarButton;
                                    string onAction = "";
                                    try
                                    {
                                        // onAction is optional. A missing attribute leaves the
                                        // string empty, and the button is created without a click
                                        // handler.
                                        onAction = Button.Attributes["onAction"].Value;

                                    }
                                    catch { }

                                    // The button sets BeginGroup here, so the shared check after
                                    // the switch sees false and does not set it again.
                                    if (FirstInGroup)
                                    {
                                        FirstInGroup = false;
                                        CommandButton.BeginGroup = true;
                                    }

                                    // With an image name, the style shows both icon and caption,
                                    // and the face is taken from the picture's bitmap handle.
                                    if (!String.IsNullOrEmpty(image_mso))
                                    {
                                        CommandButton.Style = Office.MsoButtonStyle.msoButtonIconAndCaption;
                                        IPictureDisp image, imageMask;
                                        image = MenuToolbalMNGR.GetPic(image_mso, out imageMask);
                                        // The picture stand-in here has no bitmap handle (Handle
                                        // is 0), so the button keeps its default face.
                                        if (image.Handle != 0)
                                        {
                                            Image img = Image.FromHbitmap(new System.IntPtr(image.Handle));

                                            // PasteFace reads the face from the clipboard, so the
                                            // bitmap is placed there first. Setting FaceId to 0
                                            // clears any built-in face before the paste.
                                            Clipboard.SetDataObject(img, true);
                                            CommandButton.FaceId = 0;
                                            CommandButton.PasteFace();
                                            img.Dispose();
                                        }
                                    }
                                    else

                                        CommandButton.Style = Office.MsoButtonStyle.msoButtonCaption;
                                    // The handler is wired only when the XML names one.
                                    if (!String.IsNullOrEmpty(onAction))
                                        AddEventsToButton(CommandButton, onAction);
                                    break;
                                }
                            case "comboBox":
                                {
                                    CommandControl =
                                        ourBar.Controls.Add(Office.MsoControlType.msoControlComboBox, 1,
                                            s_id + "_Id=" + inspectorId.ToString(),
                                            Type.Missing, true);
                                    SetControlCommonPropeties(Caption,
                                        ToolTipText, Visible, CommandControl);
                                    TM.LoggerClass.LoggerObj.debug("Created a ComboBox for " + s_id);

                                    Office.CommandBarComboBox CommandCombo = CommandControl as Office.CommandBarComboBox;
                                    string onChange = "";
                                    try
                                    {
                                        onChange = Button.Attributes["onChange"].Value;

                                    }
                                    catch { }
                                    // Combo items are added at 1-based positions, but their labels
                                    // are fetched with 0-based indexes. For example, a count of 3
                                    // adds labels 0, 1 and 2 at positions 1, 2 and 3.
                                    for (int i = 1; i <= Connect.GetComboboxItemCount(s_id); i++)
                                        CommandCombo.AddItem(Connect.GetComboboxItemLabel(s_id, i - 1), i);
                                    // onChange is optional in the same way as onAction.
                                    if (!String.IsNullOrEmpty(onChange))
                                        AddEventsToCombobox(CommandCombo, onChange);
                                    break;
                                }
                            default:
                                // Any element other than a button, toggleButton or comboBox aborts
                                // the whole toolbar build.
                                throw (new Exception("unknown control type"));
                        }
                        // For combo boxes, this is where the group separator is set. Buttons have
                        // already cleared FirstInGroup above.
                        if (FirstInGroup)
                        {
                            TM.LoggerClass.LoggerObj.debug("FirstInGroup :  " + s_id);
                            FirstInGroup = false;
                            CommandControl.BeginGroup = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies the text and visibility onto a control. Controls are always enabled here; hiding
        /// them is the only way to take them out of use.
        /// </summary>
        private static void SetControlCommonPropeties(string Caption,
                                        string ToolTipText, bool Visible,
                                        Office.CommandBarControl ctrl)
        {
            ctrl.Caption = Caption;
            ctrl.TooltipText = ToolTipText;
            ctrl.Visible = Visible;
            ctrl.Enabled = true;
        }

        /// <summary>
        /// The toolbar reaches the ribbon handler named by the XML's onChange/onAction. Those
        /// handlers do not read their ribbon control, so null stands in for it.
        /// </summary>
        private void AddEventsToCombobox(Office.CommandBarComboBox cmbx, string OnChange)
        {
            // GetMethod looks up a public instance method by exact, case-sensitive name. If none
            // matches, handler is null, every Invoke throws, and each change is only logged.
            System.Reflection.MethodInfo handler = GetType().GetMethod(OnChange);
            cmbx.Change += delegate(Office.CommandBarComboBox Ctrl)
            {
                // The combo's current text is passed as the second argument, matching the
                // (control, string) signature of the OnRibbon change handlers.
                try { handler.Invoke(this, new object[] { null, Ctrl.Text }); }
                catch (Exception ex) { TM.LoggerClass.LoggerObj.error(ex); }
            };
        }
        private void AddEventsToButton(Office.CommandBarButton btn, string Action)
        {
            // The method is looked up once when the button is wired. Its parameter count is read
            // on each click.
            System.Reflection.MethodInfo handler = GetType().GetMethod(Action);
            btn.Click += delegate(Office.CommandBarButton Ctrl, ref bool CancelDefault)
            {
                // A toggle's handler also takes its new pressed state.
                try { handler.Invoke(this, handler.GetParameters().Length == 1 ? new object[] { null } : new object[] { null, !DelayDeliveryEnabled }); }
                catch (Exception ex) { TM.LoggerClass.LoggerObj.error(ex); }
            };
        }
        #region Accessors
        /// <summary>
        /// Synchronized accessors lock the instance, so subscribing and unsubscribing from
        /// different threads cannot lose a handler.
        /// </summary>
        public event MailItemMngrEventHandler Item_Closed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { itemClosed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { itemClosed -= value; }
        }

        /// <summary>
        /// Raised by OnClickSend. A subscriber setting the ref flag to true stops the send before
        /// the item is saved.
        /// </summary>
        internal event BeforeSendEventHandler BeforeSend;
        #endregion
        private int myID;

        /// <summary>
        /// Fetches server-side user settings and copies the template size and SMS split limit into
        /// the registry. Each is copied only when positive, so zero or negative server values keep
        /// the stored ones. It then updates AccountBalance, whose setter invalidates the balance
        /// control. Any exception is logged and the method returns.
        /// </summary>
        public void GetUserSettingsFromServerThread()
        {
            try
            {
                Globals.UserInternetSettings.GetUserSettingsFromServer();
                if (Globals.UserInternetSettings.Template > 0)
                    Cloud.set_RegString("smsTemplateSize", Globals.UserInternetSettings.Template + "", Cloud._TMRegCur);

                if (Globals.UserInternetSettings.SMSSplit > 0)
                    Cloud.set_RegString("splitSmsUser", Globals.UserInternetSettings.SMSSplit + "", Cloud._TMRegCur);
                AccountBalance = Globals.GeneralSettings.AccountBalance;
            }
            catch (Exception ex) { TM.LoggerClass.LoggerObj.error(ex); }
        }
        /// <summary>
        /// Recomputes the counter label every 3 seconds for the life of the thread, but only while
        /// IsActive is 1. On Outlook 2003 it returns at once because there is no ribbon label. The
        /// loop never exits by itself; the close handler aborts the thread.
        /// </summary>
        public void UpdateCharCountOnRibbonThread()
        {
            if (!Connect.IsOutlook2003)
            {
                while (true)
                {
                    if (Interlocked.Read(ref IsActive) == 1)
                    {
                        try
                        {
                            UInt32 NumChars = 0;
                            UInt32 SMSCount = 0;
                            string content = "";

                            // The character count is the trimmed subject length plus the trimmed
                            // body length, or the subject alone when the body is empty or
                            // whitespace. For example, subject "Hi " and body " hello" give 2 + 5
                            // = 7.
                            if (!String.IsNullOrEmpty(MailItem.Body))
                                content = MailItem.Body.Trim();
                            if (string.IsNullOrEmpty(content))
                                NumChars = String.IsNullOrEmpty(myMailItem.Subject) ? 0 : Convert.ToUInt32(myMailItem.Subject.Trim().Length);
                            else
                                NumChars = (String.IsNullOrEmpty(myMailItem.Subject) ? 0 : Convert.ToUInt32(myMailItem.Subject.Trim().Length)) + Convert.ToUInt32(myMailItem.Body.Trim().Length);

                            // The SMS count comes from the splitter over subject and body joined
                            // with no separator, so it can differ from a count of the two parts
                            // taken apart.
                            SMSCount = CalculateNumberOfSMSMessages(myMailItem);
                            string charCount = NumChars + "";
                            // A suffix is added only when the text needs more than one SMS. For
                            // example, 170 characters split into 2 give "170 (2 SMS)", using the
                            // localized word from the ini file.
                            if (SMSCount > 1)
                                charCount += " (" + SMSCount + " " + Cloud.get_IniString(Cloud.SECT_RESOURCES, "DispMobileSMS", "SMS") + ")";
                            // The setter invalidates the counter control, so the ribbon calls back
                            // for the new label.
                            SMSCharactersGetLabel = charCount;
                        }
                        catch { }
                    }
                    Thread.Sleep(3000);
                }
            }
        }
        /// <summary>
        /// Same computation as the thread loop, run once on demand from the counter button. Errors
        /// are swallowed, leaving the previous label in place.
        /// </summary>
        public void UpdateCharCountOnRibbon()
        {
            if (!Connect.IsOutlook2003)
            {
                try
                {
                    UInt32 NumChars = 0;
                    UInt32 SMSCount = 0;
                    string content = "";
                    if (!String.IsNullOrEmpty(MailItem.Body))
                        content = MailItem.Body.Trim();

                    if (string.IsNullOrEmpty(content))
                        NumChars = String.IsNullOrEmpty(myMailItem.Subject) ? 0 : Convert.ToUInt32(myMailItem.Subject.Trim().Length);
                    else
                        NumChars = (String.IsNullOrEmpty(myMailItem.Subject) ? 0 : Convert.ToUInt32(myMailItem.Subject.Trim().Length)) + Convert.ToUInt32(myMailItem.Body.Trim().Length);
                    SMSCount = CalculateNumberOfSMSMessages(myMailItem);
                    string charCount = NumChars + "";
                    if (SMSCount > 1)
                        charCount += " (" + SMSCount + " " + Cloud.get_IniString(Cloud.SECT_RESOURCES, "DispMobileSMS", "SMS") + ")";
                    SMSCharactersGetLabel = charCount;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns myID, the same value CompareTo orders by.
        /// </summary>
        public int HashCode
        {
            get { return myID; }
        }
        public Outlook.MailItem MailItem
        {
            get { return myMailItem; }
        }

        ~MailItemMngr()
        {
        }
        #region Failure Preventing
        /// <summary>
        /// Its signature matches BeforeSendEventHandler. It classifies recipients whose address
        /// ends with the configured service domain by prefix: SMS, MMS, Fax or Phone. Private
        /// distribution lists are expanded one level. With no service recipients it returns at
        /// once. Otherwise it asks about SMS with attachments and about mixed SMS and MMS
        /// recipients, then checks size limits, cost, and the red and yellow split limits, setting
        /// Cancel when the user declines.
        /// </summary>
        private void DoesMessageComplyWithPolicy(Outlook.MailItem item, ref bool Cancel)
        {
            bool SMSRecipients = false;
            bool MMSRecipients = false;
            bool FaxRecipients = false;
            bool VoiceRecipients = false;

            foreach (Outlook.Recipient recip in item.Recipients)
            {
                // is this a distribution list?
                if (recip.AddressEntry.DisplayType == Outlook.OlDisplayType.olPrivateDistList)
                {
                    // yes.. expand it!
                    Outlook.AddressEntries addrEnt = recip.AddressEntry.Members;
                    foreach (Outlook.AddressEntry addres in addrEnt)
                    {
                        // EndsWith and StartsWith here are case-sensitive, so an address is
                        // classed only when both its prefix and its domain match in exact case.
                        if (addres.Address.EndsWith(TM.Config.Globals.GeneralSettings.TeleMessageSMTPServer))
                        {
                            if (addres.Address.StartsWith("SMS"))
                                SMSRecipients = true;
                            else if (addres.Address.StartsWith("MMS"))
                                MMSRecipients = true;
                            else if (addres.Address.StartsWith("Fax"))
                                FaxRecipients = true;
                            else if (addres.Address.StartsWith("Phone"))
                                VoiceRecipients = true;
                        }

                    }
                    // The list entry itself is not tested as an address once its members have been
                    // checked.
                    continue;
                }
                // not DisTList
                if (recip.Address.EndsWith(TM.Config.Globals.GeneralSettings.TeleMessageSMTPServer))
                {
                    if (recip.Address.StartsWith("SMS"))
                        SMSRecipients = true;
                    else if (recip.Address.StartsWith("MMS"))
                        MMSRecipients = true;
                    else if (recip.Address.StartsWith("Fax"))
                        FaxRecipients = true;
                    else if (recip.Address.StartsWith("Phone"))
                        VoiceRecipients = true;
                }

            }

            if (!SMSRecipients && !MMSRecipients && !FaxRecipients && !VoiceRecipients)
                return;
            // checking for SMS recipients with attachments
            if (SMSRecipients && item.Attachments.Count > 0)
            {
                string Caption = TM.Config.Cloud.get_IniString(TM.Config.Cloud.SECT_TELEMESSAGE, "Distribution", "Example Messaging");
                string msg = OutlookOnlySettings.SMSWithAttachmentTitle;
                // The configured distribution name replaces %s in the localized title.
                msg = msg.Replace("%s", Caption);
                if (System.Windows.Forms.MessageBox.Show(OutlookOnlySettings.SMSWithAttachmentCaption, msg, MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Question) == DialogResult.No)
                {
                    Cancel = true;
                    return;
                }
            }

            // checking for SMS recipients with MMS recipients
            if (SMSRecipients && MMSRecipients)
            {
                string Caption = TM.Config.Cloud.get_IniString(TM.Config.Cloud.SECT_TELEMESSAGE, "Distribution", "Example Messaging");
                string msg = OutlookOnlySettings.SMSWithMMSRecipientTitle;
                msg = msg.Replace("%s", Caption);
                if (System.Windows.Forms.MessageBox.Show(OutlookOnlySettings.SMSWithMMSRecipientCaption, msg, MessageBoxButtons.YesNo,
                                   MessageBoxIcon.Question) == DialogResult.No)
                {
                    Cancel = true;
                    return;
                }
            }

            // The size check decides whether to go on. A true result skips the cost and split
            // prompts.
            Cancel = CheckIfExceededAndManage(item, MMSRecipients, FaxRecipients, VoiceRecipients);

            if (!Cancel)
            {
                // With a cost limit enabled, the user is shown the cost. A return value of 2 is
                // the path logged as the user choosing not to send.
                if (Globals.SMSSettings.EnableCostLimit == 1)
                {
                    int iToSendTheMessage = Globals.SMSSettings.AskUserToSendAlthoughItCost();
                    if (iToSendTheMessage == 2)
                    {
                        TM.LoggerClass.LoggerObj.user("Outlook 2007: user selected NOT TO SEND the message after seeing its cost");
                        Cancel = true;
                        return;
                    }
                    TM.LoggerClass.LoggerObj.user("Outlook 2007: user selected to SEND the message after seeing its cost");
                }
                if (SMSRecipients)
                {
                    UInt32 iMessageSMSCount = CalculateNumberOfSMSMessages(item);
                    int userSplits = Globals.UserInternetSettings.SMSSplit;
                    // The red limit applies when the user's split limit is not unlimited and the
                    // count exceeds it; otherwise the yellow limit applies when it is positive.
                    // For example, a limit of 3 and a count of 5 give the red prompt, while an
                    // unlimited limit, a yellow limit of 2 and a count of 3 give the yellow
                    // prompt.
                    if (userSplits != Globals.SMSSettings.UNLIMITED_SPLITS && iMessageSMSCount > userSplits)
                    {
                        //should ask the user if he is ok with this
                        if (!TM.Config.Globals.SMSSettings.AskUserToPassTheRedLimit((uint)userSplits, iMessageSMSCount))
                            Cancel = true;
                    }
                    else
                        if (TM.Config.Globals.SMSSettings.YellowLimit > 0 &&
                            iMessageSMSCount > TM.Config.Globals.SMSSettings.YellowLimit)
                        {
                            //should ask the user if he is ok with this
                            if (!TM.Config.Globals.SMSSettings.AskUserToPassTheYellowLimit(iMessageSMSCount))
                                Cancel = true;
                        }
                }
            }
        }
        /// <summary>
        /// Tests the MMS, then fax, then voice size limits, and stops at the first one exceeded.
        /// Each test runs only when its ini flag is on, with a limit defaulting to 512000 bytes.
        /// Only attachment sizes are counted. It returns true when the send should be cancelled,
        /// either because the limit is absolute or because the user answered No.
        /// </summary>
        private bool CheckIfExceededAndManage(Outlook.MailItem item, bool i_HasMMSRecipients,
               bool i_HasFaxRecipients, bool i_HasVoiceRecipients)
        {
            bool bNeedToPrompt = false;
            string strCaption = string.Empty;
            string strMessage = string.Empty;
            uint iMaxMessageSizeInBytes = 0;

            if (i_HasMMSRecipients)
            {
                bool bLimitMMSMessageSize = Cloud.get_IniBool(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeIsLimitedMMS", false);
                iMaxMessageSizeInBytes = Convert.ToUInt32(Cloud.get_IniInt(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeMMS", 512000));
                if (bLimitMMSMessageSize && getAttachmentsTotalSize(item) > iMaxMessageSizeInBytes)
                {
                    strCaption = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningCaption", "Message size exceeded");
                    strMessage = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningMMS", "MMS message size limit of %d Bytes.");
                    bNeedToPrompt = true;
                }
            }

            if (i_HasFaxRecipients && !bNeedToPrompt)
            {
                bool bLimitFaxMessageSize = Cloud.get_IniBool(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeIsLimitedFax", false);
                iMaxMessageSizeInBytes = Convert.ToUInt32(Cloud.get_IniInt(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeFax", 512000));

                if (bLimitFaxMessageSize && getAttachmentsTotalSize(item) > iMaxMessageSizeInBytes)
                {
                    strCaption = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningCaption", "Message size exceeded");
                    strMessage = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningFax", "Fax message size limit of %d Bytes.");
                    bNeedToPrompt = true;
                }
            }

            if (i_HasVoiceRecipients && !bNeedToPrompt)
            {
                bool bLimitVoiceMessageSize = Cloud.get_IniBool(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeIsLimitedVoice", false);
                iMaxMessageSizeInBytes = Convert.ToUInt32(Cloud.get_IniInt(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeVoice", 512000));

                if (bLimitVoiceMessageSize && getAttachmentsTotalSize(item) > iMaxMessageSizeInBytes)
                {
                    strCaption = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningCaption", "Message size exceeded");
                    strMessage = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningVoice", "Voice message size limit of %d Bytes.");
                    bNeedToPrompt = true;
                }
            }

            if (bNeedToPrompt)
            {
                // The specific message has its %d filled with the limit before it is put into the
                // general template through %s. The later %d replacement therefore touches only the
                // template's own placeholder. For example, a limit of 512000 and a total of 600000
                // read "(600000 bytes) exceeds ... limit of 512000 Bytes."
                strMessage = strMessage.Replace("%d", iMaxMessageSizeInBytes.ToString());
                string strAll = Cloud.get_IniString(Cloud.SECT_RESOURCES, "MaxMessageSizeWarningGeneral", @"The message size (%d bytes) exceeds the following size restrictions:\n\n%s\n\nSome of the message text and/or attachments will not reach some of the recipients.\nWould you like to send the message anyway?");
                strAll = strAll.Replace("%s", strMessage);
                strAll = strAll.Replace("%d", getAttachmentsTotalSize(item).ToString());
                // When the limit is absolute, only the specific message is shown, with an OK
                // button, and the send is always cancelled.
                bool bAbsoluteLimitation = TM.Config.Cloud.get_IniBool(Cloud.SECT_TELEMESSAGE, "MaxMessageSizeCancelSending", false);
                if (bAbsoluteLimitation)
                {
                    MessageBox.Show(strMessage, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return true;
                }

                DialogResult res = MessageBox.Show(strAll, strCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res == DialogResult.No)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Sums Attachment.Size over every attachment. The message body is not included.
        /// </summary>
        private uint getAttachmentsTotalSize(Outlook.MailItem item)
        {
            uint totalAttachmentsSize = 0;

            foreach (Outlook.Attachment currentAttachment in item.Attachments)
            {
                totalAttachmentsSize += System.Convert.ToUInt32(currentAttachment.Size);
            }

            return totalAttachmentsSize;
        }
        /// <summary>
        /// Lazily creates the shared splitter. The count is taken from the trimmed subject followed
        /// directly by the trimmed body; null parts count as empty.
        /// </summary>
        private static uint CalculateNumberOfSMSMessages(Outlook.MailItem item)
        {
            if (splitter == null)
                splitter = new TeleMessage.SplitClaculatorClass();

            uint iSMSCount;
            string Subject = "";
            string Body = "";
            string SMSText = "";

            if (!String.IsNullOrEmpty(item.Subject))
                Subject = item.Subject.Trim();
            if (!String.IsNullOrEmpty(item.Body))
                Body = item.Body.Trim();
            SMSText = Subject + Body;
            iSMSCount = splitter.CalculateSplits(SMSText);


            return iSMSCount;
        }

        #endregion
        #region Events Handlers
        private void InspectorsEvts_Deactivate()
        {
            // CompareExchange writes 0 only if the flag is 1, so a repeated deactivate leaves it
            // unchanged.
            Interlocked.CompareExchange(ref IsActive, 0, 1);
            TM.LoggerClass.LoggerObj.debug("&&&&Deactivated");
        }
        protected void InspectorsEvts_Activate()
        {
            // Setting the flag to 1 lets the counter thread resume updating the label.
            Interlocked.CompareExchange(ref IsActive, 1, 0);
            TM.LoggerClass.LoggerObj.debug("&&&Activated");
        }

        #endregion

        #region Signal/Slots
        /// <summary>
        /// The setter invalidates the balance control, so the ribbon re-reads the new text.
        /// </summary>
        public string AccountBalance
        {
            get { return _AccountBalance; }
            set
            {
                _AccountBalance = value;
                InvalidateCtrl("TMAccountBalanceButton");
            }
        }

        /// <summary>
        /// On the first read with an empty value, and only while the Reply To combo is shown, it
        /// falls back to Connect._Reply2default and persists that choice to the registry. With the
        /// combo hidden the value stays empty.
        /// </summary>
        private static string _Reply2ComboGetText { get { if (__Reply2ComboGetText.Equals("") && OutlookOnlySettings.InspectorSettings.ShowReply2Combo) { __Reply2ComboGetText = Connect._Reply2default; TM.Config.Cloud.set_RegString("Reply2ComboGetText", __Reply2ComboGetText); } return __Reply2ComboGetText; } set { __Reply2ComboGetText = value; } }
        /// <summary>
        /// On first read, maps the DefaultResolveDevice registry value to its localized label, with
        /// an unknown value falling back to the let-me-choose label. It then writes the choice back
        /// through SetTreatNumberRegKey, so an unknown stored value is replaced by TypeChoose.
        /// </summary>
        private static string _TreatNumbersAsGetText
        {
            get
            {
                if (__TreatNumbersAsGetText.Equals(""))
                {
                    switch (Cloud.get_RegInt("DefaultResolveDevice", (int)TM.Config.Globals.ContactsType.TypeChoose, Cloud._TMRegABP))
                    {
                        case (int)TM.Config.Globals.ContactsType.TypeChoose:
                            __TreatNumbersAsGetText = Cloud.get_TmOutlookIniString("Resources", "OneOffChoose", "//let me choose");
                            break;
                        case (int)TM.Config.Globals.ContactsType.TypeVoice:
                            __TreatNumbersAsGetText = Cloud.get_TmOutlookIniString("Resources", "OneOffVoice", "//voice call");
                            break;
                        case (int)TM.Config.Globals.ContactsType.TypeFax:
                            __TreatNumbersAsGetText = Cloud.get_TmOutlookIniString("Resources", "OneOffFax", "//fax");
                            break;
                        case (int)TM.Config.Globals.ContactsType.TypeSMS:
                            __TreatNumbersAsGetText = Cloud.get_TmOutlookIniString("Resources", "OneOffSMS", "//sms");
                            break;
                        case (int)TM.Config.Globals.ContactsType.TypeMMS:
                            __TreatNumbersAsGetText = Cloud.get_TmOutlookIniString("Resources", "OneOffMMS", "//mms");
                            break;
                        default:
                            TM.LoggerClass.LoggerObj.warn("Unknown default device type, setting to Let Me Choose");
                            __TreatNumbersAsGetText = Cloud.get_TmOutlookIniString("Resources", "OneOffChoose", "//let me choose");
                            break;
                    }
                    SetTreatNumberRegKey(__TreatNumbersAsGetText);
                }
                return __TreatNumbersAsGetText;
            }
            set { __TreatNumbersAsGetText = value; }
        }

        /// <summary>
        /// Accepts either a localized combo label or a canonical English name. A localized label is
        /// first turned into its canonical name, and the canonical name selects the enum value
        /// stored in the registry. For example, the localized SMS label becomes "SMS" and is stored
        /// as TypeSMS. Unrecognized text is stored as TypeChoose with a warning.
        /// </summary>
        private static void SetTreatNumberRegKey(string text)
        {
            if (text == Cloud.get_TmOutlookIniString("Resources", "OneOffChoose", "//let me choose"))
                text = "Let me choose";
            else if (text == Cloud.get_TmOutlookIniString("Resources", "OneOffVoice", "//voice call"))
                text = "Voice Call";
            else if (text == Cloud.get_TmOutlookIniString("Resources", "OneOffFax", "//fax"))
                text = "Fax";
            else if (text == Cloud.get_TmOutlookIniString("Resources", "OneOffSMS", "//sms"))
                text = "SMS";
            else if (text == Cloud.get_TmOutlookIniString("Resources", "OneOffMMS", "//mms"))
                text = "MMS";

            switch (text)
            {
                case "SMS": Cloud.set_RegInt("DefaultResolveDevice", Convert.ToInt16(TM.Config.Globals.ContactsType.TypeSMS), Cloud._TMRegABP); break;
                case "MMS": Cloud.set_RegInt("DefaultResolveDevice", Convert.ToInt16(TM.Config.Globals.ContactsType.TypeMMS), Cloud._TMRegABP); break;
                case "Voice Call": Cloud.set_RegInt("DefaultResolveDevice", Convert.ToInt16(TM.Config.Globals.ContactsType.TypeVoice), Cloud._TMRegABP); break;
                case "Fax": Cloud.set_RegInt("DefaultResolveDevice", Convert.ToInt16(TM.Config.Globals.ContactsType.TypeFax), Cloud._TMRegABP); break;
                case "Let me choose": Cloud.set_RegInt("DefaultResolveDevice", Convert.ToInt16(TM.Config.Globals.ContactsType.TypeChoose), Cloud._TMRegABP); break;
                default:
                    TM.LoggerClass.LoggerObj.warn("Unknown default device type, setting to Let Me Choose");
                    Cloud.set_RegInt("DefaultResolveDevice", Convert.ToInt16(TM.Config.Globals.ContactsType.TypeChoose), Cloud._TMRegABP);
                    break;
            }
        }
        /// <summary>
        /// The setter invalidates the counter control so the ribbon shows the new count.
        /// </summary>
        public string SMSCharactersGetLabel
        {
            get { return _SMSCharactersGetLabel; }
            set
            {
                _SMSCharactersGetLabel = value;
                InvalidateCtrl("SMSCharactersCounterButton");
            }
        }
        /// <summary>
        /// Stops both background threads before Dispose closes the dialogs, so the counter loop
        /// does not read the mail item during teardown.
        /// </summary>
        private void myInspector_InspectorEvents_Event_Close()
        {
            Charcounter.Abort();
            UserWebSettings.Abort();
            Dispose();
        }
        #endregion
        #region Overrides
        #endregion
        #region Ribbon

        /// <summary>
        /// RibbonUI is null before the ribbon has loaded and on Outlook 2003; then the call does
        /// nothing.
        /// </summary>
        void InvalidateCtrl(string what)
        {
            if (ConnectObj.RibbonUI != null)
                ConnectObj.RibbonUI.InvalidateControl(what);
        }
        #region RibbonHandlers

        public void OnRibbonLoaded(Office.IRibbonUI ribbon)
        {
            throw new Exception("This finction pocessed in the contents of the ConnectMenu.cs");
        }
        public IPictureDisp OnRibbonGetImage(Office.IRibbonControl RibbonControl)
        {
            throw new Exception("This finction pocessed in the contents of the ConnectMenu.cs");
        }
        public bool OnRibbongetGetVisible(Office.IRibbonControl RibbonControl)
        {
            throw new Exception("This finction pocessed in the contents of the ConnectMenu.cs");
        }
        public string OnRibbonGetLabel(Office.IRibbonControl RibbonControl)
        {
            throw new Exception("This finction pocessed in the contents of the ConnectMenu.cs");
        }
        public string OnRibbonGetSuperTip(Office.IRibbonControl RibbonControl)
        {
            throw new Exception("This finction pocessed in the contents of the ConnectMenu.cs");
        }

        private string _AccountBalance;
        private string _SMSCharactersGetLabel;

        private bool _disposed;

        public string OnRibbonCharactersCounterGetLabel(Office.IRibbonControl RibbonControl)
        {
            throw new Exception("this should never be called");
        }
        /// <summary>
        /// The label is the localized counter caption, ": " and the last computed count. For
        /// example, a count of 170 over 2 messages gives caption + ": 170 (2 SMS)".
        /// </summary>
        public string GetCharCount()
        {
            return OutlookOnlySettings.InspectorSettings.Ribbon.SMSCharactersCounterButtonLabel + ": " + _SMSCharactersGetLabel;
        }
        public void OnRibbonTMAddresBookButton(Office.IRibbonControl RibbonControl) { System.Windows.Forms.MessageBox.Show("OnRibbonTMAddresBookButton", "OnRibbon"); }
        public void OnRibbonTMSettingsButton(Office.IRibbonControl RibbonControl) { TMSettingsButton(); }
        /// <summary>
        /// Logs the choice, then stores and applies it through Reply2ComboChange.
        /// </summary>
        public void OnRibbonReply2ComboChange(Office.IRibbonControl RibbonControl, string text) { TM.LoggerClass.LoggerObj.user("Outlook 2007: user set the \"Reply To\" combo box to \"" + text + "\""); Reply2ComboChange(text); }
        public string OnRibbonReply2ComboGetText(Office.IRibbonControl RibbonControl) { return _Reply2ComboGetText; }
        public void OnRibbonTreatNumbersAsChange(Office.IRibbonControl RibbonControl, string text) { TM.LoggerClass.LoggerObj.user("Outlook 2007: user set the \"Treat Numbers As\" combo box to \"" + text + "\""); TreatNumbersAsChange(text); }
        public void OnRibbonCharactersCounterButton(Office.IRibbonControl RibbonControl) { UpdateCharCountOnRibbon(); }
        /// <summary>
        /// Returns without opening anything while the MMS composer dialog, the embedded composer
        /// form or the recorder is open, so only one of these windows is shown at a time. The form
        /// is shown modally and disposed when it closes.
        /// </summary>
        public void OnRibbonDelayDeliveryToggle(Office.IRibbonControl RibbonControl, bool Pressed)
        {
            TM.LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Delayed Delivery\" toggle button");
            if (MMSDialog != null && MMSDialog.IsVisible() == 1)
                return; // can't activate the dialog when mms composer is open

            if (AddMutlimedia != null && AddMutlimedia.Visible)
                return;

            if (RecorderDialog != null && RecorderDialog.IsOpen() == 1)
                return;

            DelayDeliveryForm f = new DelayDeliveryForm(this);
            f.FormClosed += new System.Windows.Forms.FormClosedEventHandler(DelayDelivery_OnClosed);
            f.ShowDialog();
            f.Dispose();
            Pressed = DelayDeliveryEnabled;
        }
        /// <summary>
        /// Reports the stored flag, whatever was pressed on the control.
        /// </summary>
        public bool OnRibbonDelayDeliveryGetPressed(Office.IRibbonControl RibbonControl) { return DelayDeliveryEnabled; }

        public string OnRibbonTreatNumbersAsGetText(Office.IRibbonControl RibbonControl) { return _TreatNumbersAsGetText; }
        /// <summary>
        /// Same guards as the delay toggle, except for the embedded form. ComposeMMSButton brings
        /// an already open form to the front instead of blocking.
        /// </summary>
        public void OnRibbonComposeMMSButton(Office.IRibbonControl RibbonControl)
        {
            TM.LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Add Multimedia\" button");
            if (MMSDialog != null && MMSDialog.IsVisible() == 1)
                return; // can't activate the dialog when mms composer is open

            if (RecorderDialog != null && RecorderDialog.IsOpen() == 1)
                return;
            ComposeMMSButton();
        }
        /// <summary>
        /// Runs when the embedded composer closes, under the instance lock. If the user saved and
        /// there is at least one slide, the container is attached. Otherwise the first .tmmms
        /// attachment is deleted and MmsSMILFile is forgotten. Clearing AddMutlimedia at the end
        /// allows sending again.
        /// </summary>
        private void AddMutlimedia_OnClosed(object sender, FormClosedEventArgs e)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                MMSAddMutlimediaForm form = sender as MMSAddMutlimediaForm;
                if (form == null)
                    throw new Exception("sender isn't MMSAddMutlimediaForm");
                bool noSave = true;
                if (form.ClientPressedSave && form.MMSComposer.GetSlideCount() > 0)
                {
                    noSave = false;
                    // means mms to be sent with this message
                    AddMMSAttachment(form.XmlFile);
                }
                if (noSave)
                {
                    // attempt to search for the mms attachment and delete if necessary
                    TM.LoggerClass.LoggerObj.debug("Outlook 2007: mms wasn't saved, probably discarded");
                    foreach (Outlook.Attachment attachment in myMailItem.Attachments)
                    {
                        if (attachment.FileName.EndsWith(".tmmms"))
                        {
                            TM.LoggerClass.LoggerObj.debug("Outlook 2007: found mms attachement, deleting");
                            attachment.Delete();
                            MmsSMILFile = null;
                            break;
                        }
                    }

                }

                AddMutlimedia = null;
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }

        }
        /// <summary>
        /// Clears DelayDelivery under the instance lock so CheckForOpenDialogs no longer blocks
        /// sending.
        /// </summary>
        private void DelayDelivery_OnClosed(object sender, FormClosedEventArgs e)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                DelayDeliveryForm form = sender as DelayDeliveryForm;
                if (form == null)
                    throw new Exception("sender isn't DelayDeliveryForm");

                DelayDelivery = null;
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Matches file names ignoring case under the current culture, and stops at the first
        /// match. The match is kept in a static field shared by all instances, for the caller to
        /// read through AttachmentFound right away.
        /// </summary>
        internal static bool SearchAttachments(Outlook.MailItem myMailItem, string FileName)
        {
            foreach (Microsoft.Office.Interop.Outlook.Attachment att in myMailItem.Attachments)
            {
                if (att.FileName.Equals(FileName, StringComparison.CurrentCultureIgnoreCase))
                {
                    _lastAttach = att;
                    return true;
                }
            }
            return false;
        }

        private static Outlook.Attachment _lastAttach = null;
        internal static Outlook.Attachment AttachmentFound
        {
            get { return _lastAttach; }
        }
        /// <summary>
        /// Clears the stored match so a later reader does not get an attachment that has already
        /// been deleted.
        /// </summary>
        internal static void ResetLastFoundAttachment()
        {
            _lastAttach = null;
        }

        /// <summary>
        /// Same guards as the other dialog buttons, so only one recorder, composer or delay window
        /// is open at a time.
        /// </summary>
        public void OnRibbonRecordVoiceButton(Office.IRibbonControl RibbonControl)
        {
            TM.LoggerClass.LoggerObj.user("Outlook 2007: user clicked on the \"Voice Recorder\" button");
            if (MMSDialog != null && MMSDialog.IsVisible() == 1)
                return; // can't activate the dialog when mms composer is open

            if (AddMutlimedia != null && AddMutlimedia.Visible)
                return;

            if (RecorderDialog != null && RecorderDialog.IsOpen() == 1)
                return;
            RecordVoiceButton();
        }
        #endregion
        #endregion
        /// <summary>
        /// The _disposed flag makes a second call do nothing. Dialogs are closed before OnCleanUp
        /// runs.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                DisposeOfDialogsAndForms();
                this.OnCleanUp();
            }
        }
        /// <summary>
        /// Closes every open window under the instance lock. Close handlers are removed before each
        /// Close, so AddMutlimedia_OnClosed cannot attach or delete the MMS container during
        /// teardown, and recorder_FormClosed cannot attach a recording.
        /// </summary>
        private void DisposeOfDialogsAndForms()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (AddMutlimedia != null)
                {
                    AddMutlimedia.FormClosed -= AddMutlimedia_OnClosed;
                    AddMutlimedia.Close();
                    AddMutlimedia = null;
                }
                if (MMSDialog != null)
                {
                    MMSDialog.CloseAndQuit();
                    MMSDialog = null;
                }
                if (RecorderDialog != null)
                {
                    RecorderDialog.CloseAndQuit();
                    RecorderDialog = null;
                }
                if (DelayDelivery != null)
                {
                    DelayDelivery.FormClosed -= new System.Windows.Forms.FormClosedEventHandler(DelayDelivery_OnClosed);
                    DelayDelivery.Close();
                    DelayDelivery = null;
                }
                // A non-zero counter means recorder forms are still open.
                if (Interlocked.Read(ref RecorderCounter) != 0)
                {
                    // The lock is held on the dictionary itself, which the field no longer
                    // refers to once it is cleared below.
                    System.Collections.Generic.Dictionary<long, RecorderForm> forms = this.RecorderForms;
                    Monitor.Enter(forms);
                    try
                    {
                        foreach (KeyValuePair<long, RecorderForm> kvp in this.RecorderForms)
                        {
                            kvp.Value.FormClosed -= new System.Windows.Forms.FormClosedEventHandler(this.recorder_FormClosed);
                            kvp.Value.Close();
                        }
                        RecorderForms.Clear();
                        RecorderForms = null;
                    }
                    finally
                    {
                        Monitor.Exit(forms);
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Throws for null or for any object that is not a MailItemMngr.
        /// </summary>
        public int CompareTo(object obj)
        {
            MailItemMngr other = obj as MailItemMngr;
            if (other == null)
                throw new Exception("Type Error");
            return CompareTo(other);
        }
        /// <summary>
        /// Orders by id through subtraction. For example, ids 5 and 3 give 2, so 5 sorts after 3.
        /// </summary>
        public int CompareTo(MailItemMngr other)
        {
            return myID - other.myID;
        }


        public void RecordVoiceButton()
        {
            RecordNote();
        }
        /// <summary>
        /// Stores the text in the static field shared by all windows and persists it, then maps it
        /// to a reply mode. Text matching none of the three labels leaves Reply2Mode unchanged.
        /// </summary>
        public void Reply2ComboChange(string text)
        {
            _Reply2ComboGetText = text;
            Cloud.set_RegString("Reply2ComboGetText", text);
            if (text == Connect._Reply2mobilel)
                Reply2Mode = XMLMessageLib.tReplyTo.rtMobilePhone;
            if (text == Connect._Reply2email)
                Reply2Mode = XMLMessageLib.tReplyTo.rtEmail;
            if (text == Connect._Reply2default)
                Reply2Mode = XMLMessageLib.tReplyTo.rtDefault;
        }
        /// <summary>
        /// Maps the current combo text to a mode. When the text matches no label, as happens while
        /// it is empty, the ini value ReplyToIniDefault decides, and any unknown number maps to
        /// rtDefault.
        /// </summary>
        public tReplyTo Reply2ComboGetVal()
        {
            if (_Reply2ComboGetText == Connect._Reply2mobilel)
                Reply2Mode = XMLMessageLib.tReplyTo.rtMobilePhone;
            else if (_Reply2ComboGetText == Connect._Reply2email)
                Reply2Mode = XMLMessageLib.tReplyTo.rtEmail;
            else if (_Reply2ComboGetText == Connect._Reply2default)
                Reply2Mode = XMLMessageLib.tReplyTo.rtDefault;
            else
            {
                int replyToDefault = Cloud.get_IniInt(Cloud.SECT_TELEMESSAGE, "ReplyToIniDefault", (int)XMLMessageLib.tReplyTo.rtDefault);
                switch ((XMLMessageLib.tReplyTo)replyToDefault)
                {
                    case XMLMessageLib.tReplyTo.rtMobilePhone:
                        Reply2Mode = XMLMessageLib.tReplyTo.rtMobilePhone;
                        break;
                    case XMLMessageLib.tReplyTo.rtEmail:
                        Reply2Mode = XMLMessageLib.tReplyTo.rtEmail;
                        break;
                    default:
                        Reply2Mode = XMLMessageLib.tReplyTo.rtDefault;
                        break;
                }
            }
            return Reply2Mode;
        }
        /// <summary>
        /// Stores the text for every window and persists the matching device type to the registry.
        /// </summary>
        public void TreatNumbersAsChange(string text)
        {
            _TreatNumbersAsGetText = text;
            SetTreatNumberRegKey(text);
        }
        // there is no TreatNumbersAsGetVal, since the TreatNumbersAsGetText IS the value

        public void TMSettingsButton()
        {
            Globals.DialogConnectSettings();
        }

        public void TMAddresBookButton()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// Holds the instance lock throughout. A .tmmms attachment already on the mail is copied
        /// into TempDir as Multimedia.tmmms and re-attached. Otherwise a leftover temp file is
        /// deleted so the composer starts empty. Host version 12 uses the embedded modal form.
        /// Other versions open the external dialog over the inspector and poll until it closes,
        /// then attach or discard the result and restack the windows.
        /// </summary>
        public void ComposeMMSButton()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                bool MMSFound = false;
                Outlook.Attachment att = null;
                foreach (Outlook.Attachment attachment in myMailItem.Attachments)
                {
                    if (attachment.FileName.EndsWith(".tmmms"))
                    {
                        MMSFound = true;
                        att = attachment;
                        break;
                    }
                }
                // A fixed file name means each message holds at most one MMS container in TempDir.
                string CurrentMultimediaFilename = TempDir.FullName + @"\Multimedia.tmmms";
                if (MMSFound)
                {
                    TM.LoggerClass.LoggerObj.debug("Found .tmmms attachment in mailitem, copying to tempdir");
                    att.SaveAsFile(CurrentMultimediaFilename);
                    // AddMMSAttachment replaces the same-named attachment, so the mail keeps a
                    // single copy.
                    AddMMSAttachment(CurrentMultimediaFilename);
                }
                else if (File.Exists(CurrentMultimediaFilename))
                {
                    TM.LoggerClass.LoggerObj.debug("Didn't find .tmmms attachment in mailitem, deleting .tmmms from tempdir");
                    File.Delete(CurrentMultimediaFilename);
                }

                // this application lets newer version of MMSComposer to be embedded within the MailItem
                // since the older version cannot do so and requires to set it inside a dialog
                // we should check the version of MMSSenderLib
                if (System.Windows.Forms.Application.ProductVersion.StartsWith("12."))
                {
                    // If the form is already open, it is brought forward and the method returns;
                    // the finally block still releases the lock.
                    if (AddMutlimedia != null)
                    {
                        AddMutlimedia.Activate();
                        return;
                    }
                    if (MmsSMILFile == null)
                        this.AddMutlimedia = new MMSAddMutlimediaForm(TempDir);
                    else
                        this.AddMutlimedia = new MMSAddMutlimediaForm(TempDir, MmsSMILFile);
                    this.AddMutlimedia.FormClosed += new FormClosedEventHandler(AddMutlimedia_OnClosed);
                    this.AddMutlimedia.ShowDialog();
                }
                else
                {
                    // The inspector's window handle is found by its caption and used as the
                    // dialog's parent.
                    IntPtr hwndInspector = DalvoNix.MailItemMngr.FindWindow(null, myMailItem.GetInspector.Caption);

                    if (MMSDialog == null)
                        MMSDialog = new MMSDialogWrapperClass();
                    if (MMSDialog != null)
                    {
                        if (File.Exists(CurrentMultimediaFilename))
                        {
                            MMSDialog.Load(CurrentMultimediaFilename);
                        }

                        MMSDialog.Open((int)hwndInspector);
                    }
                    else
                        TM.LoggerClass.LoggerObj.error("Failed to create MMSDialog, can't open the MMS Composer");

                    // wait for dialog to close
                    while (MMSDialog.IsVisible() == 1)
                        Thread.Sleep(200);

                    // At least one slide means the MMS is saved and attached. Otherwise both the
                    // temp file and the mail's container attachment are removed.
                    if (MMSDialog.GetSlideCount() > 0)
                    {
                        MMSDialog.SaveToFile(CurrentMultimediaFilename);// Outlook 2003 should always use 1,2 (Save MMS), can't support ASide + BSide. also always replace content
                        AddMMSAttachment(CurrentMultimediaFilename);
                    }
                    else
                    {
                        if (File.Exists(CurrentMultimediaFilename))
                        {
                            TM.LoggerClass.LoggerObj.debug("MMS was discarded, deleting file from tempdir");
                            File.Delete(CurrentMultimediaFilename);
                        }

                        foreach (Outlook.Attachment attachment in myMailItem.Attachments)
                        {
                            if (attachment.FileName.EndsWith(".tmmms"))
                            {
                                TM.LoggerClass.LoggerObj.debug("MMS was discarded, deleting mms attachment from mailitem");
                                attachment.Delete();
                                break;
                            }
                        }
                    }

                    MMSDialog.Close();
                    // Outlook's main window loses topmost status and the inspector is raised to
                    // the top, with size and position left as they are.
                    IntPtr hwndExplorer = DalvoNix.MailItemMngr.FindWindow(null, MailItem.Application.ActiveExplorer().Caption);
                    // insure that Outlook will be closed later on top of the MMSDialog
                    SetWindowPos(hwndExplorer, DalvoNix.MailItemMngr.HWND_NOTOPMOST, 0, 0, 0, 0,
                       DalvoNix.MailItemMngr.SWP_SHOWWINDOW | DalvoNix.MailItemMngr.SWP_NOSIZE | DalvoNix.MailItemMngr.SWP_NOMOVE);

                    SetWindowPos(hwndInspector, DalvoNix.MailItemMngr.HWND_TOP, 0, 0, 0, 0,
                       DalvoNix.MailItemMngr.SWP_SHOWWINDOW | DalvoNix.MailItemMngr.SWP_NOSIZE | DalvoNix.MailItemMngr.SWP_NOMOVE);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Remembers the file as the current container. If an attachment with the same name exists,
        /// ignoring case, that first match is deleted before the file is added again by value at
        /// position 1.
        /// </summary>
        public void AddMMSAttachment(string filename)
        {
            MmsSMILFile = new FileInfo(filename);
            if (!DalvoNix.MailItemMngr.SearchAttachments(myMailItem, MmsSMILFile.Name))
            {
                myMailItem.Attachments.Add(MmsSMILFile.FullName, Outlook.OlAttachmentType.olByValue, 1, MmsSMILFile.Name);
            }
            else
            {

                AttachmentFound.Delete();
                DalvoNix.MailItemMngr.ResetLastFoundAttachment();
                myMailItem.Attachments.Add(MmsSMILFile.FullName, Outlook.OlAttachmentType.olByValue, 1, MmsSMILFile.Name);
            }
        }
        /// <summary>
        /// Builds a DateTime from the year, month and day of dtDate and the hour, minute and second
        /// of dtTime. Milliseconds are dropped and the Kind is Unspecified. Adding years, then
        /// months, then days from the first of January means a day such as 31 is added last, so
        /// AddMonths cannot clamp it.
        /// </summary>
        public DateTime MergeDateTime(DateTime dtDate, DateTime dtTime)
        {
            DateTime dtMerged = new DateTime(1970, 1, 1, 0, 0, 0);

            dtMerged = dtMerged.AddYears(dtDate.Year - 1970);
            dtMerged = dtMerged.AddMonths(dtDate.Month - 1);
            dtMerged = dtMerged.AddDays(dtDate.Day - 1);

            dtMerged = dtMerged.AddHours(dtTime.Hour);
            dtMerged = dtMerged.AddMinutes(dtTime.Minute);
            dtMerged = dtMerged.AddSeconds(dtTime.Second);

            return dtMerged;
        }
        #region Sending and Recording
        /// <summary>
        /// pbHandled true tells the caller the send has been dealt with here or stopped. The order
        /// is: block on open windows; with no service recipients, leave pbHandled false so Outlook
        /// sends normally; require login; run BeforeSend; save; expand the MMS; send; delete
        /// TempDir; close the inspector saving changes.
        /// </summary>
        public void OnClickSend(ref bool pbHandled)
        {
            try
            {
                TM.LoggerClass.LoggerObj.user("User clicked on the \'Send\' button");
                CheckForOpenDialogs(ref pbHandled);
                if (pbHandled)
                    return;
                if (!IsTMNeeded())
                {
                    TM.LoggerClass.LoggerObj.debug("No need for TM");
                    pbHandled = false;
                    return;
                }

                if (!TM.Config.Globals.TryLogin())
                {
                    System.Windows.Forms.MessageBox.Show(Cloud.get_IniString(Cloud.SECT_RESOURCES, "ErrorNeedLogonWhenSending", "Can not send message to devices until you log in."),
                                    Globals.GeneralSettings.Distribution, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    pbHandled = true;
                    return;
                }

                if (BeforeSend != null)
                {
                    try
                    {
                        BeforeSend(myMailItem, ref pbHandled);
                    }
                    catch (Exception exc)
                    {
                        TM.LoggerClass.LoggerObj.error(exc);
                    }
                    if (TM.Config.Globals.GeneralSettings.ButtonVisibility.ReenableCostMessageVisible)
                        OutlookOnlySettings.isCostEnabled = OutlookOnlySettings.isCostDialogShown();

                    if (pbHandled)
                        return;
                }
                // make sure MItem doesn't Eat our Attached files
                myMailItem.Save();
                // ProcessMMS runs after the save so the parts it adds are attached to the saved
                // item.
                ProcessMMS();
                // The send result becomes pbHandled. A failed send leaves it false, but TempDir is
                // still deleted and the inspector still closed.
                pbHandled = SendMessageToTM();
                try
                {
                    // If deleting TempDir fails, the exception is rethrown. The outer catch then
                    // shows the error, sets pbHandled and leaves the inspector open.
                    TempDir.Delete(true);
                }
                catch (Exception)
                {
                    TM.LoggerClass.LoggerObj.debug("Error removing temp dir '" + TempDir.FullName + "'");
                    throw;
                }
                myInspector.Close(Outlook.OlInspectorClose.olSave);
            }
            catch (Exception e)
            {
                // A login failure returns without a message and leaves pbHandled as it was.
                if (e.Message == "Error logging in")
                    return;
                // The mail stays unsent in its window, and the user is told why.
                TM.LoggerClass.LoggerObj.error(e);
                pbHandled = true;
                System.Windows.Forms.MessageBox.Show("Error sending message.\nDetails:\n" + e.Message);
            }
        }
        /// <summary>
        /// Returns true as soon as any recipient address, or any member of a private distribution
        /// list, ends with the configured service domain. Unlike the policy check, no address
        /// prefix is needed.
        /// </summary>
        private bool IsTMNeeded()
        {
            foreach (Outlook.Recipient recipient in myMailItem.Recipients)
            {
                if (recipient.AddressEntry.DisplayType == Outlook.OlDisplayType.olPrivateDistList)
                {
                    foreach (Outlook.AddressEntry addressobj in recipient.AddressEntry.Members)
                    {
                        if (addressobj.Address.EndsWith(TM.Config.Globals.GeneralSettings.TeleMessageSMTPServer))
                            return true;
                    }
                }
                if (recipient.AddressEntry.Address.EndsWith(TM.Config.Globals.GeneralSettings.TeleMessageSMTPServer))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Shows a separate message for each open window and sets Cancel, so up to three messages
        /// can appear in one call. The recorder count is read through Interlocked, and the form
        /// fields under the instance lock.
        /// </summary>
        private void CheckForOpenDialogs(ref bool Cancel)
        {
            if (Interlocked.Read(ref RecorderCounter) > 0)
            {
                MessageBox.Show("A recorder window is open.\nPlease close it prior to sending the message.");
                Cancel = true;
            }
            System.Threading.Monitor.Enter(this);
            try
            {
                if (AddMutlimedia != null)
                {
                    MessageBox.Show("A MMS Composer window is open.\nPlease close it prior to sending the message.");
                    Cancel = true;
                }
                if (DelayDelivery != null)
                {
                    MessageBox.Show("The Delay Delivery window is open.\nPlease close it prior to sending the message.");
                    Cancel = true;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Expands the first .tmmms attachment into its parts. The composer saves into a new
        /// subdirectory named MMS plus a GUID, so repeated sends never mix files. Each saved file
        /// is attached, the item is saved, and only then is the container attachment deleted.
        /// </summary>
        private void ProcessMMS()
        {
            bool MMSFound = false;
            Outlook.Attachment att = null;
            foreach (Outlook.Attachment attachment in myMailItem.Attachments)
            {
                if (attachment.FileName.EndsWith(".tmmms"))
                {
                    MMSFound = true;
                    att = attachment;
                    break;
                }
            }
            if (!MMSFound)
            {
                TM.LoggerClass.LoggerObj.debug("ProcessMMS() : didn't find mms attachment");
                return;
            }
            TM.LoggerClass.LoggerObj.debug("ProcessMMS() : found mms attachment!");
            DirectoryInfo MMSDirectory = null;
            MMSAddMutlimediaForm myForm = null;
            try
            {
                MMSDirectory = TempDir.CreateSubdirectory("MMS" + Guid.NewGuid());

                // A container already in TempDir, written by ComposeMMSButton, is kept and not
                // overwritten by the attachment copy.
                if (!File.Exists(TempDir.FullName + @"\Multimedia.tmmms"))
                {
                    att.SaveAsFile(TempDir.FullName + @"\Multimedia.tmmms");
                    MmsSMILFile = new FileInfo(TempDir.FullName + @"\Multimedia.tmmms");
                }
                // this application lets newer version of MMSComposer to be embedded within the MailItem
                // since the older version cannot do so and requires to set it inside a dialog
                // we should check the version of MMSSenderLib
                if (System.Windows.Forms.Application.ProductVersion.StartsWith("12."))
                {
                    myForm = new MMSAddMutlimediaForm(TempDir, MmsSMILFile);
                    myForm.MMSComposer.Save(MMSDirectory.FullName, 1, ""); // Outlook 2003 should always use 1,2 (Save MMS), can't support ASide + BSide. also always replace content
                    myForm.Dispose();
                }
                else
                {
                    if (MMSDialog == null)
                        MMSDialog = new MMSDialogWrapperClass();
                    if (MMSDialog != null)
                    {
                        MMSDialog.Load(TempDir.FullName + @"\Multimedia.tmmms");
                        MMSDialog.Save(MMSDirectory.FullName, 1, ""); // Outlook 2003 should always use 1,2 (Save MMS), can't support ASide + BSide. also always replace content
                    }
                }
            }
            catch
            {
                // The send stops here, so the MMS container is not deleted without its parts.
                TM.LoggerClass.LoggerObj.error("ProcessMMS() : Caught exception");
                throw;
            }

            // Each file in the subdirectory is attached by value at position 1, in the order
            // GetFiles returns them.
            foreach (FileInfo info in MMSDirectory.GetFiles())
            {
                myMailItem.Attachments.Add(info.FullName, Outlook.OlAttachmentType.olByValue, 1, info.Name);
            }
            MailItem.Save();
            att.Delete();
        }
        /// <summary>
        /// Sends with a progress window, one message per recipient, using the current reply mode
        /// and TempDir. Error dialogs appear only when SMTP is disabled in the settings. Any
        /// exception is logged and reported as a failed send.
        /// </summary>
        private bool SendMessageToTM()
        {
            bool sendSuccessfull = false;

            try
            {
                IWebTransactionFromDotNet webXmlReqObj = new WebProgressDisplay();
                webXmlReqObj.Label = "Sending...";
                senderObj = new TMSender(webXmlReqObj, myMailItem, tMessageType.mtMessagePerRecipient, Reply2Mode, TempDir);
                if (TM.Config.Globals.GeneralSettings.SMTPDisabled)
                    senderObj.ShowGUIOnError = true;
                else
                    senderObj.ShowGUIOnError = false;

                if (DelayDeliveryEnabled)
                {
                    // Converts the chosen local delivery time to UTC. The result is written back
                    // into dtDeliverDateTime.
                    this.dtDeliverDateTime = dtDeliverDateTime.ToUniversalTime();
                    senderObj.SetScheduleTime(dtDeliverDateTime);
                }

                sendSuccessfull = senderObj.Send();
            }
            catch (Exception ex)
            {
                TM.LoggerClass.LoggerObj.error(ex);
                return false;
            }
            return sendSuccessfull;
        }
        /// <summary>
        /// Returns true when the object's string form contains "(SMS)", "(MMS)", "(FAX)" or
        /// "(VOICE)", matched case-sensitively.
        /// </summary>
        private bool IsTMRecipient(object obj)
        {
            foreach (string tmType in new string[] { "SMS", "MMS", "FAX", "VOICE" })
            {
                if (obj.ToString().Contains("(" + tmType + ")"))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Number of open in-process recorder forms. It is incremented when a form is created and
        /// decremented when it closes, and is read by the send and dispose paths.
        /// </summary>
        private long RecorderCounter = 0;
        /// <summary>
        /// Increasing key for RecorderForms, also stored in each form's Tag.
        /// </summary>
        private long recordersCreated = 0;
        private System.Collections.Generic.Dictionary<long, RecorderForm> RecorderForms;
        /// <summary>
        /// A 64-bit process, or host version 15 or 16, uses the external recorder dialog. The wait
        /// loop pumps messages with DoEvents so Outlook keeps repainting while the dialog is open.
        /// A recording larger than 50 bytes is moved into TempDir and attached. Other hosts show an
        /// in-process RecorderForm modally, one at a time.
        /// </summary>
        private void RecordNote()
        {
            if (IntPtr.Size == 8 || System.Windows.Forms.Application.ProductVersion.StartsWith("15.") || System.Windows.Forms.Application.ProductVersion.StartsWith("16."))
            {// 64-bit process or Outlook 2013 and later
                try
                {
                    string soundFile = null;
                    RecorderDialog = new RecorderDialogWrapperClass();
                    IntPtr hrecorderWindow = DalvoNix.MailItemMngr.FindWindow(null, this.myMailItem.GetInspector.Caption);
                    // The timestamp uses a 24-hour clock.
                    RecorderDialog.Open(RecorderForm.TempFileName + System.DateTime.Now.ToString("MMddyy-HHmmss") + "." + RecorderForm.TempFileExtension, (int)hrecorderWindow);
                    while (RecorderDialog.IsOpen() == 1)
                    {
                        Thread.Sleep(200);
                        System.Windows.Forms.Application.DoEvents();
                    }
                    soundFile = RecorderDialog.GetSoundFile();
                    FileInfo fi = new FileInfo(soundFile);
                    // Files of 50 bytes or less are neither moved nor attached.
                    if (fi.Exists && fi.Length > 50)
                    {
                        string file = soundFile.Substring(soundFile.LastIndexOf('\\') + 1);
                        File.Move(soundFile, TempDir.FullName + @"\" + file);
                        myMailItem.Attachments.Add(TempDir.FullName + @"\" + file, Outlook.OlAttachmentType.olByValue, 1, file);
                    }
                    if (MMSDialog != null)
                    {
                        RecorderDialog.Close();
                    }
                    else// closing dialog right her does not work because
                    {// of the mmsdialog which seams to have problems after
                        RecorderDialog.CloseAndQuit();
                        RecorderDialog = null;
                    }
                    // Restacks the windows the same way as after the MMS dialog: Outlook's main
                    // window is no longer topmost, and the inspector is raised.
                    IntPtr hwndExplorer = DalvoNix.MailItemMngr.FindWindow(null, MailItem.Application.ActiveExplorer().Caption);
                    // insure that Outlook will be closed later on top of the MMSDialog
                    SetWindowPos(hwndExplorer, DalvoNix.MailItemMngr.HWND_NOTOPMOST, 0, 0, 0, 0,
                       DalvoNix.MailItemMngr.SWP_SHOWWINDOW | DalvoNix.MailItemMngr.SWP_NOSIZE | DalvoNix.MailItemMngr.SWP_NOMOVE);

                    SetWindowPos(hrecorderWindow, DalvoNix.MailItemMngr.HWND_TOP, 0, 0, 0, 0,
                       DalvoNix.MailItemMngr.SWP_SHOWWINDOW | DalvoNix.MailItemMngr.SWP_NOSIZE | DalvoNix.MailItemMngr.SWP_NOMOVE);
                }
                catch (Exception exc)
                {
                    TM.LoggerClass.LoggerObj.error(exc.ToString());
                    MessageBox.Show(exc.ToString());
                }
            }
            else
            {
                // was not moved to MMSSender
                try
                {
                    // Returns when a recorder form is already registered, keeping to one recorder
                    // at a time.
                    if (RecorderForms != null && RecorderForms.Count > 0)
                        return;

                    RecorderForm form = new RecorderForm();
                    form.FormClosed += new FormClosedEventHandler(recorder_FormClosed);
                    Interlocked.Increment(ref RecorderCounter);
                    // The Tag carries the dictionary key, so recorder_FormClosed can remove the
                    // right entry.
                    form.Tag = ++recordersCreated;
                    Monitor.Enter(this.RecorderForms);
                    try
                    {
                        this.RecorderForms.Add(Convert.ToInt64(form.Tag), form);
                    }
                    finally
                    {
                        Monitor.Exit(this.RecorderForms);
                    }
                    form.ShowDialog();
                    this.RecorderForms.Clear();  // dirty!! only one recorder at a time!
                }
                catch (Exception exc)
                {
                    TM.LoggerClass.LoggerObj.error(exc.ToString());
                    MessageBox.Show(exc.ToString());
                }
            }
        }
        /// <summary>
        /// If the form recorded during this session, recording is stopped, the sound file is moved
        /// into TempDir and attached, and the dictionary entry is removed even when the move or
        /// attach fails. The open-recorder count is decremented in every case.
        /// </summary>
        private void recorder_FormClosed(object sender, FormClosedEventArgs e)
        {
            RecorderForm recorder = sender as RecorderForm;
            if (sender == null)
                throw new Exception("wrong sender object");
            if (recorder.RecorderObj.IsRecordedOnThisSession() != 0)
            {
                try
                {
                    recorder.RecorderObj.stop();
                    // The file name is taken after the last backslash so the moved file keeps its
                    // own name inside TempDir.
                    string file = recorder.RecorderObj.soundFile.Substring(recorder.RecorderObj.soundFile.LastIndexOf('\\') + 1);
                    File.Move(recorder.RecorderObj.soundFile, TempDir.FullName + @"\" + file);
                    myMailItem.Attachments.Add(TempDir.FullName + @"\" + file, Outlook.OlAttachmentType.olByValue, 1, file);
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.ToString());
                }
                finally
                {
                    Monitor.Enter(this.RecorderForms);
                    try
                    {
                        RecorderForms.Remove(Convert.ToInt64(recorder.Tag));
                    }
                    finally
                    {
                        Monitor.Exit(this.RecorderForms);
                    }
                }
            }
            Interlocked.Decrement(ref RecorderCounter);
        }
        #endregion
    }
}
