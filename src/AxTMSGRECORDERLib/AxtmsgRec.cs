using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;


namespace AxTMSGRECORDERLib
{
    /// <summary>
    /// Wrapper of the voice recorder ActiveX control (TMSGRECORDERLib). The CLSID here and the
    /// GUID string passed to the base constructor must stay identical, or AxHost creates a
    /// different control.
    /// </summary>
    [AxHost.ClsidAttribute("{3a3bf2aa-d179-461f-bc71-2ec9c2387771}")]
    [DesignTimeVisible(true)]
    public class AxtmsgRec : AxHost
    {
        public AxtmsgRec() : base("3a3bf2aa-d179-461f-bc71-2ec9c2387771")
        {
        }


        /// <summary>
        /// Null until AttachInterfaces succeeds. Every member checks it first, so calls made before
        /// the control is created raise InvalidActiveXStateException.
        /// </summary>
        internal TMSGRECORDERLib.ItmsgRec ocx = null;


        /// <summary>
        /// The file the control records into; the lower-case name is the control's own.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [DispId(1)]
        public virtual string soundFile
        {
            get
            {
                if (ocx == null)
                {
                    throw new AxHost.InvalidActiveXStateException("soundFile", AxHost.ActiveXInvokeKind.PropertyGet);
                }
                return ocx.soundFile;
            }
        }


        public virtual void SetSoundFile(string fileName)
        {
            if (ocx == null)
            {
                throw new AxHost.InvalidActiveXStateException("SetSoundFile", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            ocx.SetSoundFile(fileName);
        }


        /// <summary>
        /// Returns the control's int flag as is: non-zero when something was recorded.
        /// </summary>
        public virtual int IsRecordedOnThisSession()
        {
            if (ocx == null)
            {
                throw new AxHost.InvalidActiveXStateException("IsRecordedOnThisSession", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            int ret = ocx.IsRecordedOnThisSession();
            return ret;
        }


        public virtual void stop()
        {
            if (ocx == null)
            {
                throw new AxHost.InvalidActiveXStateException("stop", AxHost.ActiveXInvokeKind.MethodInvoke);
            }
            ocx.stop();
        }


        /// <summary>
        /// Called by AxHost once the control is created. A failed cast is swallowed, so ocx stays
        /// null and every member above throws InvalidActiveXStateException instead of failing here.
        /// </summary>
        protected override void AttachInterfaces()
        {
            try
            {
                this.ocx = (TMSGRECORDERLib.ItmsgRec) this.GetOcx();
            }
            catch (Exception)
            {
            }
        }
    }
}
