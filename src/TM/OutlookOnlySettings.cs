/*
 * Exposes the Outlook plug-in's send-time question texts, compose-window flags and ribbon labels
 * as static properties, each passing its default through Globals.Text or Globals.Flag, plus the
 * charge-notification state read from the registry.
 */
namespace TM.Config
{
    /// <summary>
    /// Settings of the Outlook plug-in only, from its ini file.
    /// </summary>
    public static class OutlookOnlySettings
    {
        // Window title (%s = distribution name) and text of the two send-time questions.
        public static string SMSWithAttachmentTitle { get { return Globals.Text("%s"); } }
        public static string SMSWithAttachmentCaption
        {
            get { return Globals.Text("SMS recipients receive only the text of the message, not its attachments. Send it anyway?"); }
        }
        /// <summary>
        /// Both titles pass the same "%s" pattern, so the SMS-with-attachment and SMS-with-MMS
        /// questions appear under an identical window title.
        /// </summary>
        public static string SMSWithMMSRecipientTitle { get { return Globals.Text("%s"); } }
        public static string SMSWithMMSRecipientCaption
        {
            get { return Globals.Text("The message has both SMS and MMS recipients; SMS recipients receive only its text. Send it anyway?"); }
        }

        /// <summary>
        /// The charge-notification state as it was after the last send.
        /// </summary>
        public static bool isCostEnabled { get; set; }

        /// <summary>
        /// True while the charge notification is on (registry "CheckBoxDlg_charge_alert" 1 or absent).
        /// </summary>
        public static bool isCostDialogShown()
        {
            // A missing value reads as the default 1, so the notification counts as on until a
            // value other than 1 is stored. The name matches what
            // TeleMessage.SharedDialogs.SetCheckBoxDlgState builds for eWindowType.charge_alert; a
            // stored 0 there makes this false.
            return Cloud.get_RegInt("CheckBoxDlg_charge_alert", 1, Cloud._TMRegCur) == 1;
        }

        public static class InspectorSettings
        {
            /// <summary>
            /// Each getter calls Globals.Flag on every access instead of caching, so all seven
            /// flags reflect its current result each time they are read.
            /// </summary>
            public static bool ShowRecorder { get { return Globals.Flag(); } }
            public static bool ShowAccountBalance { get { return Globals.Flag(); } }
            public static bool ShowCharCount { get { return Globals.Flag(); } }
            public static bool ShowReply2Combo { get { return Globals.Flag(); } }
            public static bool ShowTreatNumberAsCombo { get { return Globals.Flag(); } }
            public static bool ShowTMSettings { get { return Globals.Flag(); } }
            public static bool ShowDelayDelivery { get { return Globals.Flag(); } }

            public static string EditMMSButtonCaption { get { return Globals.Text("Add Multimedia"); } }
            public static string DelayDeliveryLabel { get { return Globals.Text("Delay Delivery"); } }
            public static string AddRecordingCaption { get { return Globals.Text("Add Recording"); } }

            public static class Ribbon
            {
                /// <summary>
                /// The tab label passes the distribution name itself to Globals.Text, so the tab
                /// follows the configured distribution.
                /// </summary>
                public static string SMSMMSCommonTabLabel { get { return Globals.Text(Globals.GeneralSettings.Distribution); } }
                public static string EditGroupLabel { get { return Globals.Text("Compose"); } }
                public static string SettingsGroupLabel { get { return Globals.Text("Settings"); } }
                public static string SMSCharactersCounterButtonLabel { get { return Globals.Text("Characters"); } }
            }
        }
    }
}
