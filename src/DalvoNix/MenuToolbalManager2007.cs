/*
 * Builds menus and toolbars in an Outlook explorer window from an XML description, and removes
 * them again when the manager is disposed. CreateMe builds every toolbar element that has an id,
 * then every menu element. Each root first deletes an earlier bar found by the same id, then
 * passes each non-comment child to CreateBarNode, whose Create* helpers are built on
 * AddControlByXml. Each control made there gets a tag of its XML id, "_Id=" and the manager's
 * number, and is recorded both in this instance's creation list and in a static tag map shared by
 * all managers. Dispose hides the root bars, deletes created controls newest first, and then
 * deletes the root menus and toolbars.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TM;
using System.Xml;

using outl = Microsoft.Office.Interop.Outlook;
using office = Microsoft.Office.Core;
using System.Windows.Forms;
using System.Diagnostics;
using Message = System.Windows.Forms.MessageBox;
using DalvoNix.Properties;

namespace DalvoNix
{
    /// <summary>
    /// Handlers get the toggle button and a state flag, and can set CancelDefault through the ref
    /// so the caller sees the change after the event returns.
    /// </summary>
    public delegate void OnPreClickToggleButton(office.CommandBarButton Ctrl, bool state, ref bool CancelDefault);

   
    

    public partial class MenuToolbalMNGR :IDisposable
    {
        /// <summary>
        /// Raised only through OnEvPreClickToggle, which holds a lock on this manager while the
        /// handlers run.
        /// </summary>
        public event OnPreClickToggleButton PreClickToggle;
        /// <summary>
        /// Raised by OnButtonClicked, which passes the control and CancelDefault through unchanged;
        /// ComboBoxChanged below is raised the same way by OnComboChanged.
        /// </summary>
        public event office._CommandBarButtonEvents_ClickEventHandler ButtonClicked;
        public event office._CommandBarComboBoxEvents_ChangeEventHandler ComboBoxChanged;
        /// <summary>
        /// Counts constructed managers across the process; each constructor bumps it and takes the
        /// new value as its own ManagerId.
        /// </summary>
        static int ManagersCount = 0;
        /// <summary>
        /// The first manager gets 1, the second 2, and so on; it is part of every control tag, so
        /// the same XML id built by two managers gives two map keys, e.g. "TMM.Help_Id=1" and
        /// "TMM.Help_Id=2".
        /// </summary>
        int ManagerId;

        /// <summary>
        /// Backing field for _sbT, created on first use; both Trace overloads lock on the buffer it
        /// holds.
        /// </summary>
        static StringBuilder __sbT = null;

        /// <summary>
        /// Shared by every manager instance; disposing one instance removes only the entries of
        /// the controls that it created.
        /// </summary>
        static SortedList<string, office.CommandBarControl> _mapCtrls = new SortedList<string, office.CommandBarControl>();
        /// <summary>
        /// Holds every control this manager made through AddControlByXml, in creation order, so
        /// Dispose can delete them newest first.
        /// </summary>
        List<office.CommandBarControl> _listCreated = new List<office.CommandBarControl>();
        /// <summary>
        /// Root popups that AddMenu placed on the active menu bar, including those whose children
        /// failed; Dispose hides them first and deletes them after the child controls.
        /// </summary>
        List<office.CommandBarPopup> _rootMenuBars = new List<office.CommandBarPopup>();
        /// <summary>
        /// Toolbars are added here only after their children and saved settings loaded without
        /// error; index 0 is the bar whose placement Explorer_close saves.
        /// </summary>
        List<office.CommandBar> _rootToolBars = new List<office.CommandBar>();
        /// <summary>
        /// Keyed by the toggle's XML id, so ids must be unique per manager: SortedList.Add throws
        /// on a duplicate key.
        /// </summary>
        SortedList<string, CheckToggleWrapper> _Toggles = new SortedList<string, CheckToggleWrapper>();

        /// <summary>
        /// CommandBarsParent dereferences this, so it must be set before any toolbar or menu is
        /// created or deleted.
        /// </summary>
        outl.Explorer myExplorerObj;

        /// <summary>
        /// Private, so instances can only be made from within this class; the id assignment uses
        /// the shared counter.
        /// </summary>
        private MenuToolbalMNGR() {
            ManagerId = ManagersCount = ManagersCount + 1;
        }

        /// <summary>
        /// Every root-level lookup, toolbar creation and active-menu-bar access in this class goes
        /// through this property.
        /// </summary>
        protected office.CommandBars CommandBarsParent
        {
            get { return myExplorerObj.CommandBars; }
        }

        /// <summary>
        /// Internal so a toggle wrapper can route its pre-click notification here; the null check
        /// skips raising when no handler is attached.
        /// </summary>
        internal void OnEvPreClickToggle(office.CommandBarButton Ctrl, bool state, ref bool CancelDefault)
        {
            lock (this)
            {
                if (PreClickToggle != null)
                    PreClickToggle(Ctrl, state, ref CancelDefault);
            }
        }

        /// <summary>
        /// Returns the SortedList's live, read-only view of its values, ordered by id rather than
        /// by creation, and toggles added later show up in it.
        /// </summary>
        public System.Collections.Generic.IList<CheckToggleWrapper> Toggles
        {
            get
            {

                return _Toggles.Values;
            }
        }

        /// <summary>
        /// Throws on a duplicate or null id, so a second toggle with the same id is not registered.
        /// </summary>
        internal void AddToggle(string id, CheckToggleWrapper togleWrap)
        {
            _Toggles.Add(id, togleWrap);
        }

        /// <summary>
        /// A missing id makes the indexer throw; the catch turns that, like any other error, into a
        /// null result.
        /// </summary>
        internal CheckToggleWrapper GetToggleById(string Id)
        {
            CheckToggleWrapper toggle = null;
            try
            {
                toggle = _Toggles[Id];
            }
            catch (System.Exception)
            {
                toggle = null;
            }
            return toggle;
        }

        /// <summary>
        /// An unknown id is ignored, so callers need not check that the toggle was ever created.
        /// </summary>
        public void SetToggleById(string Id, bool state)
        {
            CheckToggleWrapper toggle = this.GetToggleById(Id);
            if (toggle == null)
                return;
            toggle.Checked = state;
            
        }
       



        void Explorer_close()
        {

            // The first toolbar's settings, when one was created, are saved before Dispose because
            // Dispose deletes the bar.
            if (_rootToolBars.Count > 0)
                this.SaveCommandBarSettings(_rootToolBars[0]);
            // Dispose is guarded by _disposed, so a later explicit Dispose call does nothing.
            this.Dispose();
        }


        /// <summary>
        /// The null check and creation are not under a lock; the buffer is only locked once it
        /// exists.
        /// </summary>
        static StringBuilder _sbT
        {
            get {
                if (__sbT == null)
                    __sbT = new StringBuilder();
                return __sbT;
            }
        }

        /// <summary>
        /// Clears the shared buffer, formats into it, logs the text at debug level and returns it;
        /// a placeholder with no matching argument, e.g. "{1}" with one value, makes AppendFormat
        /// throw FormatException.
        /// </summary>
        public static string Trace(string format, params string[] vars)
        {
            lock (_sbT)
            {
                _sbT.Length = 0;
                _sbT.AppendFormat(format, vars);
                LoggerClass.LoggerObj.debug(_sbT.ToString());
                return _sbT.ToString();
            }
        }

        /// <summary>
        /// A call with just one string binds to this overload rather than the params one, so text
        /// with braces, such as an exception dump, is logged without formatting.
        /// </summary>
        public static string Trace(string str)
        {
            lock (_sbT)
            {
                LoggerClass.LoggerObj.debug(str);
                return str;
            }
        }

        /// <summary>
        /// Logs like Trace, then shows the same text in a modal message box and returns the user's
        /// choice.
        /// </summary>
        public static DialogResult TraceBox(string format, params string[] vars)
        {
            string s = Trace(format, vars);
            return Message.Show(s);
        }

        /// <summary>
        /// Used with prebuilt text such as exception messages, since this overload does no
        /// formatting.
        /// </summary>
        public static DialogResult TraceBox(string format)
        {
            string s = Trace(format);
            return Message.Show(s);
        }

        /// <summary>
        /// Maps a control id to tooltip text read from configuration, with the literal as the
        /// fallback; isPresent is false for ids not listed here, such as "TMM.OpenSite",
        /// "TMT.MMBOX" and "TMT.Outlook.Copy_to_Email", which do have labels.
        /// </summary>
        static string GetMenuHint(string id, out bool isPresent)
        {
            string s = "";
            switch (id)
            {
                case "TMM.GarraVo": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "MenuButtonHint", "Click for TM menu"); break;
                // The configured hint is a format string: {0} is replaced by the distribution
                // name, and a placeholder above {0} makes string.Format throw.
                case "TMM.ChangeAccount_Login": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "LoginHint2007", "Change account / Login");
                    s = string.Format(s, Config.Globals.GeneralSettings.Distribution);
                    break;
                case "TMM.Logout": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "LogoutHint2007", "Sign out of {0}");
                    s = string.Format(s, Config.Globals.GeneralSettings.Distribution);
                    break;
                case "TMM.Options": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PreferencesButtonHint", "&Options"); break;
                case "TMM.SMSMMSSettings": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SMSSettingsHint", "SMS / MMS Settings"); break;
                case "TMM.FaxSettings": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "FaxSettingsHint", "Fax Settings"); break;
                case "TMM.VoiceGreeting": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PrefixBtnHint", "Voice Greeting"); break;
                case "TMM.ForwardingRules": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "FilterButtonHint", "Forwarding Rules"); break;
                case "TMM.BlockingHours": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "BlockingHint", "Blocking Hours"); break;
                case "TMM.UserProfile": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "WebSiteButtonHint", "User Profile"); break;
                case "TMM.SetPhoneOriginator": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SetOriginatorBtnHint", "Set Originator"); break;
                case "TMM.AccountUsage": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "UsageBtnHint", "Account Usage"); break;
                case "TMM.ConnectionSettings": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "ConnectionSettingsButtonHint", "View / modify the internet connection settings"); break;
                case "TMM.SentMessagesStatus": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "TeleSentButtonHint", "Sent Messages Status"); break;
                case "TMM.PurchaseCredit": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PurchaseCreditButtonHint", "Purchase credits"); break;
                case "TMM.Help": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "HelpButtonHint", "Help"); break;
                case "TMM.ForgotYourPassword": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PasswordRestoreButtonHint", "Restore your password"); break;
                case "TMM.ProductDemo": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "ProductDemoButtonHint", "Product Demo"); break;
                case "TMM.About": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "AboutButtonHint", "About"); break;
                case "TMT.Toolbar1": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "ExpMenuCaption", "GarraVo"); break;
                // This and the next two cases read through different configuration getters than
                // the rest of the switch.
                case "TMT.Outlook.Send_SMS": s = Config.Cloud.get_TmIniString(Config.Cloud.SECT_RESOURCES, "MessageButtonHint", "Send SMS"); break;
                case "TMT.Outlook.Email_Forwarding": s = Config.Cloud.get_IniString(Config.Cloud.SECT_RESOURCES, "SuspendButtonHint", "Email Forwarding"); break;
                case "TMT.Outlook.Calendar_Reminders": s = Config.Cloud.get_IniString(Config.Cloud.SECT_RESOURCES, "SuspendRemindButtonHint", "Reminders"); break;
                case "TMT.Outlook.Bulk_SMS": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "BulkSMSButtonHint", "Bulk SMS Hint"); break;
                case "TMT.Outlook.Bulk_MMS": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "BulkMMSButtonHint", "Bulk MMS"); break;

                // Leaves s empty, so this id reports isPresent true with an empty hint.
                case "TMM.ReenableCostMessage":
                    break;
                default: s = "Not Found"; break;
            }

            // Presence is judged by the sentinel text alone, so a configured value that is
            // literally "Not Found" also reads as absent.
            isPresent = !(s == "Not Found");
            return s;
        }

        /// <summary>
        /// Maps a control id to its caption from configuration, with the literal as the fallback;
        /// AddToolbar and AddMenu use it to override the XML label, and unknown ids return "Not
        /// Found" with isPresent false.
        /// </summary>
        static string GetMenuLabel(string id, out bool isPresent)
        {
            string s = "";
            switch (id)
            {
                case "TMM.GarraVo": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "ExpMenuCaption", "Garravo"); break;
                case "TMM.ChangeAccount_Login": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PreferencesFrmAccountButton", "Change account / Login"); break;
                case "TMM.Logout": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "LogOffCaption", "Lock Account"); break;
                case "TMM.Options": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SettingsSubmenuCaption", "&Options"); break;
                case "TMM.SMSMMSSettings": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SMSSettingsCaption", "SMS / MMS Settings"); break;
                case "TMM.FaxSettings": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "FaxSettingsCaption", "Fax Settings"); break;
                case "TMM.VoiceGreeting": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PrefixBtnCaption", "Voice Greeting"); break;
                case "TMM.ForwardingRules": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "FilterButton", "Forwarding Rules"); break;
                case "TMM.BlockingHours": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "BlockingCaption", "Blocking Hours"); break;
                case "TMM.UserProfile": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "UserProfile", "User Profile"); break;
                case "TMM.SetPhoneOriginator": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SetOriginatorCaption", "Set Originator"); break;
                case "TMM.AccountUsage": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "UsageBtnCaption", "Account Usage"); break;
                case "TMM.ConnectionSettings": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "ConnectionSettingsButton", "Connection Settings"); break;
                case "TMM.ReenableCostMessage": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "RenableCostCaption", "Display charge notifications"); break;
                case "TMM.SentMessagesStatus": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "TeleSentButtonCaption", "Sent Messages Status"); break;
                case "TMM.PurchaseCredit": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PurchaseCredit", "Purchase Credit"); break;
                case "TMM.OpenSite": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "WebSiteButton", "home site"); break;
                case "TMM.Help": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "HelpButton", "Help"); break;
                case "TMM.ForgotYourPassword": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "PasswordRestoreCaption", "Forgot your password?"); break;
                case "TMM.ProductDemo": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "ProductDemoButtonCaption", "Product Demo"); break;
                case "TMM.About": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "AboutButton", "About"); break;
                // Unlike the other captions, the toolbar name is read from the SECT_GARRAVO
                // section.
                case "TMT.Toolbar1": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_GARRAVO, "DefaultToolbarName", "GarraVo"); break;
                case "TMT.Outlook.Send_SMS": s = Config.Cloud.get_TmIniString(Config.Cloud.SECT_RESOURCES, "MessageButton", "Send SMS"); break;
                case "TMT.Outlook.Email_Forwarding": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SuspendButton", "Email Forwarding"); break;
                case "TMT.Outlook.Calendar_Reminders": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "SuspendRemindButton", "Reminders"); break;
                case "TMT.Outlook.Bulk_SMS": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "BulkSMSButtonCaption", "Bulk SMS"); break;
                case "TMT.Outlook.Bulk_MMS": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "BulkMMSButtonCaption", "Bulk MMS"); break;
                case "TMT.MMBOX": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "MMBoxOpenCaption", "MMBOX"); break;
                case "TMT.Outlook.Copy_to_Email": s = Config.Cloud.get_TmOutlookIniString(Config.Cloud.SECT_RESOURCES, "CopyToEmailCaption", "Copy To Email"); break;
                default: s = "Not Found"; break;
            }
            isPresent = !(s == "Not Found");
            return s;
        }

        /// <summary>
        /// Returns "" for a missing attribute and also when anything throws, e.g. a node with no
        /// attribute collection, so callers cannot tell an absent attribute from an empty one.
        /// </summary>
        internal static string GetXmlElementAttr(XmlNode node, string name)
        {
            try
            {
                XmlAttribute att = node.Attributes[name];
                if (att == null) return "";
                return att.Value.ToString() ?? "";
            }//try
            catch (System.Exception) { return ""; }
        }

        static XmlNodeList GetComboItemList(System.Xml.XmlNode node, office.CommandBarComboBox cmb)
        {
            System.Xml.XmlNodeList lst = null;
            try
            {
                // Only item children with a non-blank label are added. Items are added in
                // document order.
                lst = node.SelectNodes("item[normalize-space(@label) != '']");

                // Office list positions start at 1, so the loop counts from 1 and indx can be
                // assigned to ListIndex directly; -1 means no item was marked.
                int indx = -1;
                for (int i = 1, n = lst.Count; i <= n; i++)
                {
                    XmlNode it = lst[i - 1];
                    string label = MenuToolbalMNGR.GetXmlElementAttr(it, "label");
                    string selected = MenuToolbalMNGR.GetXmlElementAttr(it, "selected");
                    cmb.AddItem(label);
                    // Any non-empty selected value counts, even "false", and the last marked item
                    // wins; e.g. items A, B (selected), C (selected) give indx 3.
                    if (selected != "") indx = i;

                }
                // On an exception the result is null, but items added before the failure stay in
                // the box.
                if (indx > 0) cmb.ListIndex = indx;
            }
            catch (System.Exception) { lst = null; }

           return lst;
        }

        /// <summary>
        /// Toolbars are built before menus; an exception escaping either step is shown in a message
        /// box, and menus are skipped if the toolbar step throws.
        /// </summary>
        void CreateMe(XmlDocument xdoc)
        {
            try
            {
                this.CreateToolbars(xdoc);
                CreateMenus(xdoc);
                return;

            }
            catch (Exception e) {
                TraceBox(e.Message);
            }
            finally
            {
                xdoc = null;
            }
        }

        /// <summary>
        /// The path starts with //, so an outlookUI element anywhere in the document matches; each
        /// menu element goes to AddMenu in document order.
        /// </summary>
        XmlNodeList CreateMenus(XmlDocument xdoc)
        {
            XmlNodeList menus = xdoc.SelectNodes("//outlookUI/menus/menu");
            if (menus != null)
                foreach (System.Xml.XmlNode menu in menus)
                {
                    if(menu.NodeType != XmlNodeType.Comment)
                        AddMenu(menu);
                }
            return menus;
        }

        /// <summary>
        /// Toolbar elements without an id attribute are skipped, matching the empty-id return in
        /// AddToolbar.
        /// </summary>
        XmlNodeList CreateToolbars(XmlDocument xdoc)
        {
            XmlNodeList toolbars = xdoc.SelectNodes("//outlookUI/toolbars/toolbar");
            if (toolbars != null)
                foreach (System.Xml.XmlNode toolbar in toolbars)
                {
                    if (toolbar.NodeType == XmlNodeType.Comment) continue;
                    String id = GetXmlElementAttr(toolbar, "id");
                    if (id == "") continue;
                   
                    AddToolbar(toolbar);
                }
            return toolbars;
        }

        /// <summary>
        /// Looks for a control whose tag equals Tag across all command bars; it returns true only
        /// when one is found and deleted, and false for an empty tag, no match, a result that is
        /// not a popup (the cast throws), or a failed delete.
        /// </summary>
        bool TryDeleteBar(string Tag)
        {
            if (Tag == "") return false;
            office.CommandBarPopup cmdBr = null;
            try
            {

                // off is Type.Missing, so the omitted type, id and visibility arguments keep
                // Office's defaults.
                cmdBr = (office.CommandBarPopup)this.CommandBarsParent.FindControl(off, off, Tag, off);
                
                if (cmdBr == null) return false;
                
            }
            catch (Exception) { return false; }

            try
            {
                cmdBr.Visible = false;
                cmdBr.Delete(true);
                return true;
            }
            catch (Exception) { return false;  }

        }

        /// <summary>
        /// Builds one toolbar: a configured caption for the id replaces the XML label, and an
        /// earlier bar with this id is removed first so a rebuild does not duplicate it.
        /// </summary>
        public void AddToolbar(XmlNode node)
        {
            office.CommandBar newCommandBar = null;
            string id = GetXmlElementAttr(node, "id");
            string label = GetXmlElementAttr(node, "label");
            string insertBeg = GetXmlElementAttr(node, "insertBefore");
            string imageMso = GetXmlElementAttr(node, "image");

            bool Have = false;
            string s = GetMenuLabel(id, out Have);
            if (Have)
                label = s;

            // The lookups above still run for an empty id, but nothing is created without one.
            if (id == "") return;
            TryDeleteBar(id);
            // The id becomes the bar's creation name and the true argument makes it temporary;
            // this call is outside the try, so a failure here propagates to CreateMe.
            newCommandBar = this.CommandBarsParent.Add(id, office.MsoBarPosition.msoBarTop, off, true);
            newCommandBar.Name = label;
            newCommandBar.Visible = false;

            try
            {
                
                newCommandBar.Visible = false;
                // Children are created while the bar is hidden; the false flag tells CreateBarNode
                // it is filling a toolbar rather than a menu.
                foreach (XmlNode current in node.ChildNodes)
                {
                    if (current.NodeType != XmlNodeType.Comment)
                        this.CreateBarNode(newCommandBar, current, false);
                }//foreach
                newCommandBar.Visible = true;
                // Settings are applied after the bar is made visible, so the saved visibility has
                // the final say.
                this.LoadCommandBarSettings(newCommandBar);
                _rootToolBars.Add(newCommandBar);
            }//try
            catch (Exception ex) { LoggerClass.LoggerObj.error(ex); }
        }//

        /// <summary>
        /// Builds one top-level popup on the active menu bar: an existing popup whose tag equals
        /// the id is deleted first, then a new one is inserted and filled from the child nodes.
        /// </summary>
        private void AddMenu(XmlNode node)
        {
            #region prolog check
            string id = GetXmlElementAttr(node, "id");
            string label = GetXmlElementAttr(node, "label");
            string imageMso = GetXmlElementAttr(node, "image");

            bool Have = false;
            string s = GetMenuLabel(id, out Have);
            if (Have)
                label = s;
            string insertBefore = GetXmlElementAttr(node, "insertBefore");
            #endregion prolog check

            office.CommandBar cmdBar = this.CommandBarsParent.ActiveMenuBar;
            office.CommandBarPopup newMenu = null;
            if (id == "") return;

            #region delete menu if it was present
            try
            {
                // The final false limits the search to the menu bar's own controls; only an
                // ArgumentException here is absorbed, and other errors propagate to CreateMe.
                newMenu = (office.CommandBarPopup)cmdBar.FindControl(off, off, id, off, false);
            }
            catch (ArgumentException) { newMenu = null; }
            if (newMenu != null)
            {
                try
                {
                    newMenu.Visible = false;
                    newMenu.Delete(true);//Delete it for good!
                }
                catch (Exception) { }
            }
            #endregion delete menu if it was present

            #region create menu

            // Inserts before the current last control, e.g. with 8 controls the menu goes at
            // position 8 and the old last control moves to 9; with 0 or 1 controls it goes first.
            int pos = cmdBar.Controls.Count <= 1 ? 1 : cmdBar.Controls.Count;
            newMenu = (office.CommandBarPopup)cmdBar.Controls.Add(office.MsoControlType.msoControlPopup, off, off, pos, true);

            // Tagging with the XML id is what lets the lookup above find and replace this menu on
            // the next build.
            newMenu.Tag = id;
            newMenu.Caption = label;

            #endregion create menu

            #region create menu children
            try
            {
                newMenu.Visible = false;
                foreach (XmlNode current in node.ChildNodes)
                {
                    if (current.NodeType != XmlNodeType.Comment)
                        this.CreateBarNode(newMenu.CommandBar, current, true);
                }//foreach

                #endregion create menu children
                newMenu.Visible = true;

                _rootMenuBars.Add(newMenu);

            }//try
            catch (Exception ex)
            {
                // A menu whose children failed stays hidden, and is still deleted by Dispose.
                LoggerClass.LoggerObj.error(ex);
                _rootMenuBars.Add(newMenu);
            }
        }

        /// <summary>
        /// Creates one temporary control of msoType on commandBar from the node's attributes and
        /// registers it; on any failure it shows the error in a message box and returns whatever
        /// was created, or null when the add failed.
        /// </summary>
        internal office.CommandBarControl AddControlByXml(office.CommandBar commandBar, office.MsoControlType msoType, XmlNode node)
        {
            office.CommandBarControl cntrl = null;
            string Id = GetXmlElementAttr(node, "id");
            string tag = GetXmlElementAttr(node, "tag");

            string size = GetXmlElementAttr(node, "size");
            // visible and enabled are applied only when present; "true" or "1" gives true and any
            // other value, such as "no", gives false, while beginGroup is always set and defaults
            // to false.
            string vis = GetXmlElementAttr(node, "visible").ToLower(); //All these _may_ be empty strings as well
            string enbl = GetXmlElementAttr(node, "enabled").ToLower();
            string begG = GetXmlElementAttr(node, "beginGroup").ToLower();
            bool beginGroup = begG == "1" || begG == "true";

            try
            {
                // The XML tag attribute is passed as the Add call's third, Parameter argument; the
                // control's Tag is overwritten below.
                if (tag != "")
                    cntrl = commandBar.Controls.Add(msoType, off, tag, off, true);
                else
                    cntrl = commandBar.Controls.Add(msoType, off, off, off, true);

                // A null result is turned into an exception so the single catch reports it.
                if (cntrl == null) throw new NullReferenceException();
                cntrl.BeginGroup = beginGroup;
                if (vis != "") cntrl.Visible = vis == "true" || vis == "1";
                if (enbl != "") cntrl.Enabled = enbl == "true" || enbl == "1";
                // e.g. id "TMM.Help" on manager 2 gives the tag "TMM.Help_Id=2", the key used by
                // _mapCtrls and GetControl.
                cntrl.Tag = Id + "_Id=" + ManagerId.ToString();

                // A duplicate tag makes the map insert throw after the control is already in
                // _listCreated; the error is shown and the control is still returned.
                Add2List(cntrl);
            }//try
            catch (Exception ex) {
                TraceBox("???New CommandBarControl:" + Id + ",\"" + msoType.ToString() + "\" creation failed:" + ex);
            }
            return cntrl;
        }

        /// <summary>
        /// Maps a control id to its visibility flag from the general settings; ids not listed
        /// default to true.
        /// </summary>
        static bool ShouldCreateControl(string _Id)
        {
            switch (_Id)
            {
                case "TMM.GarraVo": return Config.Globals.GeneralSettings.ButtonVisibility.MainMenuVisible;
                case "TMM.ChangeAccount_Login": return Config.Globals.GeneralSettings.ButtonVisibility.ChangeAccountVisible;
                case "TMM.Logout": return Config.Globals.GeneralSettings.ButtonVisibility.LogoutVisible;
                case "TMM.Options": return Config.Globals.GeneralSettings.ButtonVisibility.OptionsSubmenuVisible;
                case "TMM.SMSMMSSettings": return Config.Globals.GeneralSettings.ButtonVisibility.SMSSettingsVisible;
                case "TMM.FaxSettings": return Config.Globals.GeneralSettings.ButtonVisibility.FaxSettingsVisible;
                case "TMM.VoiceGreeting": return Config.Globals.GeneralSettings.ButtonVisibility.VoiceGreetingVisible;
                case "TMM.ForwardingRules": return Config.Globals.GeneralSettings.ButtonVisibility.ForwardingRulesVisible;
                case "TMM.BlockingHours": return Config.Globals.GeneralSettings.ButtonVisibility.BlockingHoursVisible;
                case "TMM.UserProfile": return Config.Globals.GeneralSettings.ButtonVisibility.UserProfileVisible;
                case "TMM.SetPhoneOriginator": return Config.Globals.GeneralSettings.ButtonVisibility.SetOriginatorVisible;
                case "TMM.AccountUsage": return Config.Globals.GeneralSettings.ButtonVisibility.AccountUsageVisible;
                case "TMM.ConnectionSettings": return Config.Globals.GeneralSettings.ButtonVisibility.ConnectionSettingsVisible;
                case "TMM.ReenableCostMessage": return Config.Globals.GeneralSettings.ButtonVisibility.ReenableCostMessageVisible;
                case "TMM.SentMessagesStatus": return Config.Globals.GeneralSettings.ButtonVisibility.SentMessagesVisible;
                case "TMM.PurchaseCredit": return Config.Globals.GeneralSettings.ButtonVisibility.PurchaseCreditVisible;
                case "TMM.OpenSite": return Config.Globals.GeneralSettings.ButtonVisibility.OpenSiteVisible;
                case "TMM.Help": return Config.Globals.GeneralSettings.ButtonVisibility.HelpVisible;
                case "TMM.ForgotYourPassword": return Config.Globals.GeneralSettings.ButtonVisibility.ForgotPasswordVisible;
                case "TMM.ProductDemo": return Config.Globals.GeneralSettings.ButtonVisibility.ProductDemoVisible;
                case "TMM.About": return Config.Globals.GeneralSettings.ButtonVisibility.AboutVisible;
                case "TMT.Toolbar1": return Config.Globals.GeneralSettings.ButtonVisibility.ToolBarVisible;
                case "TMT.Outlook.Send_SMS": return Config.Globals.GeneralSettings.ButtonVisibility.ComposeSMSVisible;
                case "TMT.Outlook.Email_Forwarding": return Config.Globals.GeneralSettings.ButtonVisibility.ForwardingVisible;
                case "TMT.Outlook.Calendar_Reminders": return Config.Globals.GeneralSettings.ButtonVisibility.RemindersVisible;
                case "TMT.Outlook.Bulk_SMS": return Config.Globals.GeneralSettings.ButtonVisibility.BulkSMSVisible;
                case "TMT.Outlook.Bulk_MMS": return Config.Globals.GeneralSettings.ButtonVisibility.BulkMMSVisible;
                case "TMT.Outlook.Copy_to_Email": return Config.Globals.GeneralSettings.ButtonVisibility.CopyToEmailVisible;
                case "TMT.MMBOX": return Config.Globals.GeneralSettings.ButtonVisibility.MMBOXVisible;
                default: return true;
            }
        }

        /// <summary>
        /// Creates a combo box with initial text and the node's items; a failed creation throws
        /// here after AddControlByXml has already reported it, and both ref outputs return the same
        /// control.
        /// </summary>
        private void CreateCombobox(office.CommandBar commandBar, XmlNode node, string _Text, bool HasAHint, string Hint,
            ref office.CommandBarControl cntrl, ref office.CommandBarComboBox cmb)
        {
            cntrl = AddControlByXml(commandBar, office.MsoControlType.msoControlComboBox, node);
            if (cntrl == null) throw new Exception();
            if (HasAHint)
                cntrl.TooltipText = Hint;

            cmb = cntrl as office.CommandBarComboBox;
            if (cmb == null) throw new NullReferenceException("Type isn't proper");
            cmb.Text = _Text;

            // Items and any marked selection are applied after Text is set.
            GetComboItemList(node, cmb);
            Trace("+++NewButton(ComboBox)" + cntrl.Tag + " created");

        }

        /// <summary>
        /// Same as CreateCombobox but for a drop-down list, which gets no initial text.
        /// </summary>
        private void CreateDropDown(office.CommandBar commandBar, XmlNode node, bool HasAHint, string Hint,
            ref office.CommandBarControl cntrl, ref office.CommandBarComboBox cmb)
        {
            cntrl = AddControlByXml(commandBar, office.MsoControlType.msoControlDropdown, node);
            if (cntrl == null) throw new Exception();
            if (HasAHint)
                cntrl.TooltipText = Hint;

            cmb = cntrl as office.CommandBarComboBox;
            if (cmb == null) throw new NullReferenceException("Type isn't proper");

            GetComboItemList(node, cmb);
            Trace("+++NewButton(dropDown)" + cntrl.Tag + " created");

        }

        /// <summary>
        /// An edit box is returned through the combo-box interface; it gets no items.
        /// </summary>
        private void CreateEditBox(office.CommandBar commandBar, XmlNode node, bool HasAHint, string Hint, ref office.CommandBarControl cntrl, ref office.CommandBarComboBox cmb)
        {
            cntrl = AddControlByXml(commandBar, office.MsoControlType.msoControlEdit, node);
            if (cntrl == null) throw new Exception();
            if (HasAHint)
                cntrl.TooltipText = Hint;

            cmb = cntrl as office.CommandBarComboBox;
            if (cmb == null) throw new NullReferenceException("Type isn't proper");
            Trace("+++NewButton(CommandBarComboBox)" + cntrl.Tag + " created");
        }


        /// <summary>
        /// The wrapper builds the button from node itself, so the btn argument is replaced; both
        /// state labels get the same text.
        /// </summary>
        private office.CommandBarButton CreateToggleButton(office.CommandBar commandBar, System.Xml.XmlNode node, string _Id, string _Text, bool HasAHint, string Hint,
 office.CommandBarButton btn)
        {
            CheckToggleWrapper toggWr = new CheckToggleWrapper(this, commandBar, node);
            btn = toggWr.Button;
            toggWr.LabelWhileOff = _Text;
            toggWr.LabelWhileOn = _Text;
            btn.Caption = _Text;
            if (HasAHint) 
                btn.TooltipText = Hint;
            if (btn == null) throw new NullReferenceException("Type isn"+"'"+"t proper");
            // The initial state is applied before registration; a duplicate id then throws from
            // AddToggle after the button already exists on the bar.
            setToggleState(toggWr, _Id);
            this.AddToggle(_Id, toggWr);
            Trace("+++NewButton(togglebutton)" + _Id + " created");

            return btn;
        }

        /// <summary>
        /// Only the charge-notification toggle takes its starting state from configuration; other
        /// toggles keep the wrapper's own state.
        /// </summary>
        private  void setToggleState(CheckToggleWrapper wr, string _Id)
        {

            switch (_Id)
            {
                case "TMM.ReenableCostMessage":
                    wr.Checked = Config.OutlookOnlySettings.isCostDialogShown(); break;
                default: break;
            }
        }
        /// <summary>
        /// Type.Missing is passed for omitted optional COM arguments, so Office uses their
        /// defaults.
        /// </summary>
        object off = System.Type.Missing;
        /// <summary>
        /// Creates a plain button; the ref parameters return the control, its button view and the
        /// picture and mask that were loaded.
        /// </summary>
        private void CreateButton(office.CommandBar commandBar, XmlNode node, string _Id, string _Image, string _Text, bool HasAHint, string Hint,
            ref office.CommandBarControl cntrl, ref office.CommandBarButton btn, ref stdole.IPictureDisp _dispImg, ref stdole.IPictureDisp _maskImg)
        {

            cntrl= AddControlByXml(commandBar, office.MsoControlType.msoControlButton, node);
            if (cntrl == null) throw new Exception();
            btn = cntrl as office.CommandBarButton;
            if (btn == null) throw new NullReferenceException("Type isn't proper");

            btn.Caption = _Text;
            if (HasAHint)
                cntrl.TooltipText = Hint;

            // When no picture loads, including for an empty image name, the button shows its
            // caption only.
            _dispImg = MenuToolbalMNGR.GetPic(_Image, out _maskImg);

            if (_dispImg != null)
            {
                btn.Style = office.MsoButtonStyle.msoButtonIconAndCaption;

                btn.Picture = _dispImg;
                btn.Mask = _maskImg;
            }
            else
                btn.Style = office.MsoButtonStyle.msoButtonCaption;
            Trace("+++NewButton(CommandBarButton)" + _Id + " created");

        }

        /// <summary>
        /// Creates a nested popup and fills it from the node's children; a failed creation also
        /// ends in the "Type isn't proper" exception because a null control fails the cast.
        /// </summary>
        private office.CommandBarControl CreateMenuButton(office.CommandBar commandBar, XmlNode node, string _Text, bool HasAHint, string Hint, office.CommandBarControl cntrl)
        {
            office.CommandBarPopup pop = null;
            cntrl = AddControlByXml(commandBar, office.MsoControlType.msoControlPopup, node);
            pop = cntrl as office.CommandBarPopup;
            if (pop == null) throw new Exception("Type isn't proper");
            
                if(HasAHint)
                cntrl.TooltipText = Hint;

            Trace("+++NewButton(CommandBarPopup)"+pop.Tag+" created");

            int n = node.ChildNodes.Count;
            cntrl.Caption = _Text;

            if (n > 0)
            {
                office.CommandBar cmdBar = pop.CommandBar;
                // Children are built into the popup's own command bar, with the menu flag set, so
                // popups can nest to any depth.
                foreach (XmlNode current in node.ChildNodes)
                {
                    if (current.NodeType != XmlNodeType.Comment)
                        this.CreateBarNode(cmdBar, current, true);
                }//foreach

                return cntrl;

            }//if
            else
                return cntrl;
        }

        /// <summary>
        /// Same load as the two-argument overload, with the mask dropped.
        /// </summary>
        internal static stdole.IPictureDisp GetPic(string picName)
        {

            stdole.IPictureDisp outIPictureDisp;
            return MenuToolbalMNGR.GetPic(picName, out outIPictureDisp);

        }

        /// <summary>
        /// Loads a picture and mask by name through the picture loader; null or empty names,
        /// unknown prefixes, unhandled picture types and any exception give a null picture.
        /// </summary>
        internal static stdole.IPictureDisp GetPic(string picName, out stdole.IPictureDisp mask)
        {
            mask = null;
            if (picName == null || picName == "") return null;

            stdole.IPictureDisp img = null;
            try
            {

                PICLOADERCOMLib.PicLoader objPicLoader = new PICLOADERCOMLib.PicLoaderClass();
                string path = objPicLoader.MyPath.ToString();

                // Drops the last two path segments and appends the resource folder; e.g.
                // "C:\A\B\bin\x.dll" becomes "C:\A\B\Outlook Plugin\res". A path with fewer than
                // two backslashes makes Remove throw, which the catch turns into a null result.
                int pos = path.LastIndexOf("\\");
                path = path.Remove(pos);
                pos = path.LastIndexOf("\\");
                path = path.Remove(pos);
                objPicLoader.MyImagePath = path.Insert(pos, "\\Outlook Plugin\\res");

                // The prefix check is case-insensitive and ignores surrounding spaces, but
                // LoadImage gets the name exactly as given.
                string t = picName.ToLower().Trim();
                if (t.StartsWith("reg:")
                   || t.StartsWith("res:")
                   || t.StartsWith("ico:")
                   || t.StartsWith("bmp:")
                    ) 
                {
                    objPicLoader.LoadImage(picName, -1);
                    // Only registry images and icon-file images yield a picture; for icons the
                    // bitmap is converted from the icon.
                    switch (objPicLoader.Type)
                    {
                        case PICLOADERCOMLib.EPictureType.REGIMAGE:
                            img = objPicLoader.PictureDispatch; mask = objPicLoader.MaskDispatch; break;
                        case PICLOADERCOMLib.EPictureType.ICONFILEIMAGE:
                            img = objPicLoader.BitmapFromIcon; mask = objPicLoader.MaskDispatch; break;
                        default: break;
                    }//switch

                }//if
            }//try
            catch (Exception e) { Trace("Resource:" + picName + " not found \n" + e.ToString()); }

            return img;
        }

        private void OnComboChanged(office.CommandBarComboBox Ctrl)
        {
            if (ComboBoxChanged != null)
                ComboBoxChanged(Ctrl);
        }

        private void OnButtonClicked(office.CommandBarButton Ctrl, ref bool CancelDefault)
        {
                if (ButtonClicked != null)
                    ButtonClicked(Ctrl, ref CancelDefault);
        }

        /// <summary>
        /// Looks across every manager's controls by composite tag, e.g. "TMM.Help_Id=1"; unlike
        /// GetToggleById, a missing tag throws KeyNotFoundException.
        /// </summary>
        public static office.CommandBarControl GetControl(string IdTag)
        {
            return _mapCtrls[IdTag];
        }

        /// <summary>
        /// Objects that are not command bar controls are ignored; the control is added to the list
        /// before the map, so a duplicate tag leaves it listed but not mapped.
        /// </summary>
        void Add2List(object obj)
        {
            office.CommandBarControl cntrl = obj as office.CommandBarControl;
            if (cntrl != null)
            {
                _listCreated.Add(cntrl);
                _mapCtrls.Add(cntrl.Tag, cntrl);
            }
        }


        /// <summary>
        /// Applies the saved position, row, top, left and visibility in that order; the stored
        /// position is an int cast back to the enum.
        /// </summary>
        private void LoadCommandBarSettings(office.CommandBar commandBar)
        {

            office.MsoBarPosition barPos = (office.MsoBarPosition)Settings.Default["CommandBarPosition"];
            commandBar.Position = barPos;

            int barIndex = Convert.ToInt32(Settings.Default["CommandBarRowIndex"]);
            commandBar.RowIndex = barIndex;

            int pos = Convert.ToInt32(Settings.Default["CommandBarTop"]);
            // A stored top of 0 counts as unset and places the bar at half the primary screen
            // height, e.g. 540 on a 1080-pixel screen.
            commandBar.Top = pos == 0 ? System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 2 : pos;

            pos = Convert.ToInt32(Settings.Default["CommandBarLeft"]);
            commandBar.Left = pos;

            bool barVisible = Convert.ToBoolean(Settings.Default["CommandBarVisible"]);
            commandBar.Visible = barVisible;

        }

        /// <summary>
        /// Mirrors LoadCommandBarSettings, storing the position as an int so the load cast works,
        /// and writes the values to disk with Save.
        /// </summary>
        private void SaveCommandBarSettings(office.CommandBar commandBar)
        {

            Settings.Default["CommandBarTop"] = commandBar.Top;
            Settings.Default["CommandBarLeft"] = commandBar.Left;
            Settings.Default["CommandBarVisible"] = commandBar.Visible;
            Settings.Default["CommandBarPosition"] = (int)commandBar.Position;
            Settings.Default["CommandBarRowIndex"] = commandBar.RowIndex;
            Settings.Default.Save();

        }
        #region IDisposable Members

        /// <summary>
        /// Guards against a second run, since the deletion loops below empty the lists.
        /// </summary>
        bool _disposed = false;
        public virtual void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Map entries are removed before the deletion loop empties _listCreated, while each
            // control's Tag can still be read.
            foreach (office.CommandBarControl cntrl in _listCreated)
                _mapCtrls.Remove(cntrl.Tag);
            try
            {
                for (int i = _rootMenuBars.Count-1; i >=0; i--)
                {
                    try { _rootMenuBars[i].Visible = false; }
                    catch (System.Exception) { }
                }

                for (int i = _rootToolBars.Count - 1; i >= 0; i--)
                {
                    try { _rootToolBars[i].Visible = false; }
                    catch { }
                }

                // Controls are deleted before their root popups and toolbars; a control whose
                // Delete throws stays in the list.
                for (int i = _listCreated.Count - 1; i >= 0; i--)
                {

                    try
                    {
                        _listCreated[i].Delete(false);
                        _listCreated.RemoveAt(i);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // Root menus go after their child controls; each failure is swallowed so the rest
                // are still attempted.
                for (int i = _rootMenuBars.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        _rootMenuBars[i].Delete(false);
                        _rootMenuBars.RemoveAt(i);
                    }
                    catch (System.Exception) { }
                }

                // Toolbars are deleted last; a toolbar whose delete fails stays in _rootToolBars.
                for (int i = _rootToolBars.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        _rootToolBars[i].Delete();
                        _rootToolBars.RemoveAt(i);
                    }
                    catch { }
                }
            }
            catch (System.Exception) { }

        }
        #endregion
    }//public class
}
