namespace DalvoNix
{
    /// <summary>
    /// The actions of the compose window's controls, reached from the ribbon callbacks and from
    /// the Outlook 2003 toolbar buttons.
    /// </summary>
    public interface ITMInspectorToolbarHandler
    {
        void TMSettingsButton();
        void TMAddresBookButton();
        void ComposeMMSButton();
        void RecordVoiceButton();
        void Reply2ComboChange(string text);
        XMLMessageLib.tReplyTo Reply2ComboGetVal();
        void TreatNumbersAsChange(string text);
    }

    public delegate void MailItemMngrEventHandler(MailItemMngr sender);
}
