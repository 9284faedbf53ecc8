/*
 * Declares the compose ribbon's callbacks, one for each control action or property query. Pairs
 * such as Reply2ComboChange with Reply2ComboGetText, or DelayDeliveryToggle with
 * DelayDeliveryGetPressed, set a value and report it back when the ribbon asks again.
 */
using Office = Microsoft.Office.Core;

namespace DalvoNix
{
    /// <summary>
    /// The compose ribbon's callbacks: Connect receives them from Outlook and hands them to the
    /// MailItemMngr of the inspector.
    /// </summary>
    public interface IRibbonHandlers
    {
        void OnRibbonLoaded(Office.IRibbonUI ribbon);
        stdole.IPictureDisp OnRibbonGetImage(Office.IRibbonControl RibbonControl);
        bool OnRibbongetGetVisible(Office.IRibbonControl RibbonControl);
        string OnRibbonGetLabel(Office.IRibbonControl RibbonControl);
        string OnRibbonGetSuperTip(Office.IRibbonControl RibbonControl);
        /// <summary>
        /// Supplies the characters-counter label separately from the general OnRibbonGetLabel.
        /// </summary>
        string OnRibbonCharactersCounterGetLabel(Office.IRibbonControl RibbonControl);
        void OnRibbonTMAddresBookButton(Office.IRibbonControl RibbonControl);
        void OnRibbonTMSettingsButton(Office.IRibbonControl RibbonControl);
        void OnRibbonReply2ComboChange(Office.IRibbonControl RibbonControl, string text);
        string OnRibbonReply2ComboGetText(Office.IRibbonControl RibbonControl);
        void OnRibbonTreatNumbersAsChange(Office.IRibbonControl RibbonControl, string text);
        string OnRibbonTreatNumbersAsGetText(Office.IRibbonControl RibbonControl);
        void OnRibbonComposeMMSButton(Office.IRibbonControl RibbonControl);
        void OnRibbonRecordVoiceButton(Office.IRibbonControl RibbonControl);
        void OnRibbonCharactersCounterButton(Office.IRibbonControl RibbonControl);
        /// <summary>
        /// Pressed carries the toggle's new state after the click; the GetPressed callback below is
        /// how the ribbon reads that state back.
        /// </summary>
        void OnRibbonDelayDeliveryToggle(Office.IRibbonControl RibbonControl, bool Pressed);
        bool OnRibbonDelayDeliveryGetPressed(Office.IRibbonControl RibbonControl);
    }
}
