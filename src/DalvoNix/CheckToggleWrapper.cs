using System;
using System.Windows.Forms;

using OutlookNS = Microsoft.Office.Interop.Outlook;
using OfficeNS  = Microsoft.Office.Core;
using stdole;


namespace DalvoNix
{
    /// <summary>
    /// This class tries to encapsulate a part of the Office Lib
    /// that is designed "wrongly".
    /// 
    /// "Wrong" Imaging support !!
    /// "Wrong" Event support for multiple UI elements !!
    /// (wrong == complicated)
    /// part == toggle, check
    /// </summary>
    public partial class CheckToggleWrapper
    {
        /// <summary>
        /// Caption and icon names for the unchecked state; the checked state uses _nameImageOn.
        /// </summary>
        protected static string _nameImageOff = "ico:i16_unchecked";

        protected static string _nameImageOn = "ico:i16_checked";


        public readonly MenuToolbalMNGR Mngr;

        public readonly OfficeNS.CommandBar Bar;

        /// <summary>
        /// the command bar button that is toggled
        /// </summary>
        private OfficeNS.CommandBarButton _Button;

        protected string _LabelOff;

        
        protected string _LabelOn;

        public string LabelWhileOn
        {
            get { return _LabelOn; }
            set { _LabelOn = value; }
        }

        public string LabelWhileOff
        {
            get { return _LabelOff; }
            set { _LabelOff = value; }
        }

        /// <summary>
        /// the access functions for _Button
        /// </summary>
        public OfficeNS.CommandBarButton Button
        {
            get { return _Button; }
        }

        private stdole.IPictureDisp _dispImgOn;

        private stdole.IPictureDisp _maskImgOn;
        private stdole.IPictureDisp _dispImgOff;
        private stdole.IPictureDisp _maskImgOff;


        /// <summary>
        /// Click handler: the manager sees the click and the state before the toggle, and can
        /// cancel it through CancelDefault.
        /// </summary>
        private void OnToggleClicked(OfficeNS.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            // An exception from the manager is swallowed, so the click still goes on to the
            // registration check below.
            try
            {
                Mngr.OnEvPreClickToggle(Ctrl, _Checked, ref CancelDefault);
            }
            catch (Exception) { }

            // A cancelled click leaves the state unchanged.
            if (CancelDefault) return;

            // Unregistered users can click, but the state never flips.
            if (TM.Config.Globals.GeneralSettings.isUserRegistered )  
            {   
                this.Change();
            }
        }

        /// <summary>
        /// updates the caption and pictures of the button
        /// to reflect the current state
        /// </summary>
        internal bool SetMe(bool firstTime)
        {
            // The caption always follows the state; the pictures depend on which images are
            // loaded.
            lock (this)
            {
                Button.Caption = _Checked ? _LabelOn : _LabelOff;

                // Without an off image nothing is drawn, whatever the state.
                if (_dispImgOff == null)
                {
                    // when this is the case we dont find any pictures to display
                    return _Checked;
                }
                else if (_dispImgOn != null)
                {
                    Button.Picture = _Checked ? _dispImgOn : _dispImgOff;
                    Button.Mask    = _Checked ? _maskImgOn : _maskImgOff;
                }
                else if (firstTime)
                {
                    Button.Picture = _dispImgOff;
                    Button.Mask    = _maskImgOff;
                }

                return _Checked;
            }
        }

        /// <summary>
        /// Goes through the Checked setter so the button is refreshed.
        /// </summary>
        public bool Change()
        {
            return Checked = !Checked;
        }


        private bool _Checked;
        /// <summary>
        /// will (forcefully) update the "Button"-control
        /// when changed (to reflect the state ...)
        /// </summary>
        public bool Checked
        {
            get { return _Checked; }				
            set 
            { 
                // Setting the same value is a no-op, so the button is not redrawn.
                if (_Checked != value)
                {
                    _Checked = value;
                    SetMe(false);
                }
            }
        }
    }
}
