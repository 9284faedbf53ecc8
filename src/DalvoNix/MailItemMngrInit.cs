using System;
using System.Collections.Generic;
using System.Threading;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace DalvoNix
{
    public partial class MailItemMngr
    {
        #region Construction
        /// <summary>
        /// Made by Connect for every unsent mail item that opens in a compose window. The
        /// counter thread stays idle until the window's first Activate.
        /// </summary>
        public MailItemMngr(Connect plugIn, Outlook.MailItem mailItem)
        {
            PlugIn = plugIn;
            ConnectObj = plugIn;
            myMailItem = mailItem;
            myInspector = (Outlook.InspectorClass)mailItem.GetInspector;
            myMissing = Type.Missing;
            // Connect keeps this manager under the item's hash code (HashCode).
            myID = mailItem.GetHashCode();
            inspectorId = ++InspectorCount;
            TempDir = plugIn.CreateTempDir();
            RecorderForms = new Dictionary<long, RecorderForm>();
            Reply2Mode = Reply2ComboGetVal();
            TM.LoggerClass.LoggerObj.debug("MailItemMngr(): compose window " + inspectorId + " opened");

            InspectorsEvts = (Outlook.InspectorEvents_10_Event)mailItem.GetInspector;
            InspectorsEvts.Activate += InspectorsEvts_Activate;
            InspectorsEvts.Deactivate += InspectorsEvts_Deactivate;
            InspectorsEvts.Close += myInspector_InspectorEvents_Event_Close;
            BeforeSend += DoesMessageComplyWithPolicy;

            Charcounter = new Thread(UpdateCharCountOnRibbonThread) { IsBackground = true };
            Charcounter.Start();
            UserWebSettings = new Thread(GetUserSettingsFromServerThread) { IsBackground = true };
            UserWebSettings.Start();

            if (Connect.IsOutlook2003)
            {
                // A toolbar that fails to build is logged; the window still sends as usual.
                try
                {
                    CreateOutlook2003Toolbars();
                }
                catch (Exception ex) { TM.LoggerClass.LoggerObj.error("CreateOutlook2003Toolbars()", ex); }
            }
        }

        /// <summary>
        /// Called once from Dispose, after the worker threads were stopped. Raising Item_Closed
        /// makes Connect forget this item.
        /// </summary>
        private void OnCleanUp()
        {
            try
            {
                InspectorsEvts.Activate -= InspectorsEvts_Activate;
                InspectorsEvts.Deactivate -= InspectorsEvts_Deactivate;
                InspectorsEvts.Close -= myInspector_InspectorEvents_Event_Close;
                BeforeSend -= DoesMessageComplyWithPolicy;
            }
            catch (Exception ex) { TM.LoggerClass.LoggerObj.error(ex); }
            TM.LoggerClass.LoggerObj.debug("OnCleanUp(): compose window " + inspectorId + " closed");
            if (itemClosed != null)
                itemClosed(this);
        }
        #endregion
    }
}
