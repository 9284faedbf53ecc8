/*
 * Connects the add-in to Outlook and builds its explorer menu and toolbar. OnConnection keeps the
 * application object and reads the Reply-to labels from the ini. It installs the MAPI provider
 * while InitializedForTheFirstTime is false and subscribes to the inspector, explorer, send,
 * new-mail, reminder and Sent Items events. OnStartupComplete then builds the GUI through
 * MenuToolbalMNGR and restores the toggles from the registry. OnDisconnection removes the handlers
 * and drops the COM references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Interop.Outlook;
using PICLOADERCOMLib;
using TM;
using TM.Config;
using Exception = System.Exception;

namespace DalvoNix
{
    /// <summary>
    /// Start-up and shut-down of the add-in, and the explorer's menu and toolbar.
    /// </summary>
    public partial class Connect
    {
        private MenuToolbalMNGR _mmmngr;
        private Explorers myExplorers;
        /// <summary>
        /// Kept in a field so the ItemAdd subscription made in OnConnection can be removed in
        /// OnDisconnection.
        /// </summary>
        private Items mySentItems;
        /// <summary>
        /// Starts empty and is refilled by AddEventsToForwardedFolders;
        /// RemoveEventsFromForwardedFolders unsubscribes each entry and then clears it.
        /// </summary>
        private List<Items> myForwardedItems = new List<Items>();

        #region IDTExtensibility2 Members
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            try
            {
                myApplicationObject = (Microsoft.Office.Interop.Outlook.Application)application;
                myAddInInstance = addInInst;
                LoggerClass.LoggerObj.info("*************** Outlook 2007 Plugin Started on " + GetOperatingSystemName() + " ***************");
                IsOutlook2003 = CheckOutlookVersion();
                pic = new PicLoaderClass();
                _Reply2default = Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "Reply2Default", "Default");
                _Reply2mobilel = Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "Reply2Mobile", "Mobile phone");
                _Reply2email = Cloud.get_TmOutlookIniString(Cloud.SECT_RESOURCES, "Reply2Email", "Email");
                // The provider install runs only while the flag is false; once it is set, later
                // connections skip it.
                if (!InitializedForTheFirstTime)
                {
                    LoggerClass.LoggerObj.debug("MapiInstallProvider returned " + MapiInstallProvider());
                    InitializedForTheFirstTime = true;
                }

                myInspectors = myApplicationObject.Inspectors;
                myInspectors.NewInspector += myInspectors_NewInspector;
                myExplorers = myApplicationObject.Explorers;
                myExplorers.NewExplorer += Explorers_NewExplorer;
                // The same cast is repeated in OnDisconnection to remove these three handlers.
                ApplicationEvents_11_Event appEvents = (ApplicationEvents_11_Event)myApplicationObject;
                appEvents.ItemSend += myApplicationObject_ItemSend;
                appEvents.NewMailEx += myApplicationObject_NewMailEx;
                appEvents.Reminder += myApplicationObject_Reminder;
                mySentItems = myApplicationObject.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).Items;
                mySentItems.ItemAdd += SentItems_ItemAdd;
            }
            catch (Exception ex)
            {
                // A failure is only logged, and any handlers subscribed before the failing step
                // stay attached.
                LoggerClass.LoggerObj.error("Error in OnConnection", ex);
            }
        }

        public void OnStartupComplete(ref System.Array custom)
        {
            try
            {
                // Uses whichever explorer is active when startup completes; ManageTelesentFolder
                // runs only if building the GUI did not throw.
                CreateExplorerGUI(myApplicationObject.ActiveExplorer());
                ManageTelesentFolder();
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnStartupComplete", ex);
            }
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref System.Array custom)
        {
            try
            {
                // Forwarded-folder handlers go first, then every handler that OnConnection added.
                RemoveEventsFromForwardedFolders();
                mySentItems.ItemAdd -= SentItems_ItemAdd;
                ApplicationEvents_11_Event appEvents = (ApplicationEvents_11_Event)myApplicationObject;
                appEvents.ItemSend -= myApplicationObject_ItemSend;
                appEvents.NewMailEx -= myApplicationObject_NewMailEx;
                appEvents.Reminder -= myApplicationObject_Reminder;
                myExplorers.NewExplorer -= Explorers_NewExplorer;
                myInspectors.NewInspector -= myInspectors_NewInspector;
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error in OnDisconnection", ex);
            }
            // These references are cleared even when unsubscribing threw, because they come after
            // the catch.
            mySentItems = null;
            myExplorers = null;
            myInspectors = null;
            myAddInInstance = null;
            myApplicationObject = null;
        }
        #endregion

        #region InitGUI
        /// <summary>
        /// Builds the add-in's menu and toolbar in the explorer and restores the toggles from the
        /// registry values that _mmmngr_PreClickToggle writes.
        /// </summary>
        private void CreateExplorerGUI(Explorer explorer)
        {
            try
            {
                _mmmngr = MenuToolbalMNGR.Create(explorer, OutlookXMLFile);
                _mmmngr.PreClickToggle += _mmmngr_PreClickToggle;
                _mmmngr.ButtonClicked += _mmmngr_ButtonClicked;
                _mmmngr.ComboBoxChanged += _mmmngr_ComboBoxChanged;
                // A toggle is on only when its registry value equals 1, so a missing value that
                // reads as the default 0 leaves it off.
                foreach (string id in new string[] { CheckToggleWrapper.CONTROL_NAME_EMAIL_FORWARDING, CheckToggleWrapper.CONTROL_NAME_REMINDER, CheckToggleWrapper.CONTROL_NAME_EMAIL_REPLY })
                    _mmmngr.SetToggleById(id, Cloud.get_RegInt(id, 0, Cloud._TMRegCur) == 1);
                _CheckForward = _mmmngr.GetToggleById(CheckToggleWrapper.CONTROL_NAME_EMAIL_FORWARDING);
                _CheckReminder = _mmmngr.GetToggleById(CheckToggleWrapper.CONTROL_NAME_REMINDER);
                _CheckReenableCostBtn = _mmmngr.GetToggleById("TMM.ReenableCostMessage");
                // Forwarding and reminders that were on resume once the gateway accepts the login.
                if ((CheckForward || CheckReminder) && Globals.TryLogin() && CheckForward)
                {
                    _EnableEmailForwarding = true;
                    AddEventsToForwardedFolders();
                }
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error creating the explorer GUI", ex);
            }
        }

        /// <summary>
        /// Watches the Items of every folder chosen in ManageNotifyFolders; the Items objects are
        /// kept so their events stay alive.
        /// </summary>
        public void AddEventsToForwardedFolders()
        {
            // Removing first keeps a repeated call from subscribing the same Items twice.
            RemoveEventsFromForwardedFolders();
            // The list is replaced on each call and ends up holding only the folders that
            // resolved.
            EventRegisteredFoldersList = new List<string>();
            foreach (string folderName in GetFoldersNames())
            {
                MAPIFolder folder = GetFolderObjectFromFolderPath(folderName);
                // A stored path that no longer resolves is skipped, so it is neither watched nor
                // listed.
                if (folder == null)
                    continue;
                Items items = folder.Items;
                items.ItemAdd += ForwardedFolder_ItemAdd;
                myForwardedItems.Add(items);
                EventRegisteredFoldersList.Add(folderName);
            }
        }

        private void RemoveEventsFromForwardedFolders()
        {
            foreach (Items items in myForwardedItems)
                items.ItemAdd -= ForwardedFolder_ItemAdd;
            // Leaves the list empty, ready for the next AddEventsToForwardedFolders.
            myForwardedItems.Clear();
        }
        #endregion
    }
}
