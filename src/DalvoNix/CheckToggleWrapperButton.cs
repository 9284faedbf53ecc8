/*
 * Builds the CommandBar button behind one toggle of outlookUI and gets its two icons ready. The
 * constructor creates the button through the manager from the XML node and hooks its Click to
 * OnToggleClicked. It then loads the off and on pictures with their masks and ends with
 * SetMe(true).
 */
using System.Xml;
using OfficeNS = Microsoft.Office.Core;

namespace DalvoNix
{
    public partial class CheckToggleWrapper
    {
        /// <summary>
        /// Ids of the toolbar controls in outlookUI; the control's Tag is "&lt;id&gt;_Id=&lt;n&gt;".
        /// </summary>
        public const string CONTROL_NAME_SMS = "TMT.Outlook.Send_SMS";
        public const string CONTROL_NAME_EMAIL_FORWARDING = "TMT.Outlook.Email_Forwarding";
        public const string CONTROL_NAME_REMINDER = "TMT.Outlook.Calendar_Reminders";
        public const string CONTROL_NAME_EMAIL_REPLY = "TMT.Outlook.Copy_to_Email";

        public CheckToggleWrapper(MenuToolbalMNGR mngr, OfficeNS.CommandBar bar, XmlNode node)
        {
            Mngr = mngr;
            Bar = bar;
            _Button = (OfficeNS.CommandBarButton)mngr.AddControlByXml(bar, OfficeNS.MsoControlType.msoControlButton, node);
            _Button.Click += OnToggleClicked;
            _dispImgOff = MenuToolbalMNGR.GetPic(_nameImageOff, out _maskImgOff);
            _dispImgOn = MenuToolbalMNGR.GetPic(_nameImageOn, out _maskImgOn);
            // The icon-and-caption style is set only when the off picture loaded; otherwise the
            // button keeps its default style.
            if (_dispImgOff != null)
                _Button.Style = OfficeNS.MsoButtonStyle.msoButtonIconAndCaption;
            SetMe(true);
        }
    }
}
