/*
 * Wraps the COM ActiveX control named by the CLSID in its attributes as a Windows Forms control
 * that builds multimedia messages from slides and media files. The AxHost base creates the control
 * and then calls AttachInterfaces, which stores the control's IMMSComposer interface in the ocx
 * field. Every property and method then reads that field. While it is null, the member throws
 * InvalidActiveXStateException; otherwise it passes the call unchanged to the interface. No member
 * but the constructor and AttachInterfaces works until the control exists.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.ComponentModel.Design;


namespace AxTeleMessageLib
{
    [AxHost.ClsidAttribute("{e221080a-28d8-4e59-8ce5-8a0b65f256a6}")]
    [DesignTimeVisible(true)]
    public class AxMMSComposer : AxHost
    {
        /// <summary>
        /// The string given to the base constructor is the same CLSID as the attribute above, and
        /// AxHost uses it to create the ActiveX instance.
        /// </summary>
        public AxMMSComposer() : base("e221080a-28d8-4e59-8ce5-8a0b65f256a6")
        {
        }


        /// <summary>
        /// Stays null until AttachInterfaces succeeds. A failed or not-yet-run attach therefore
        /// shows up as InvalidActiveXStateException, which names the member and says whether it was
        /// a get, a set or a method call.
        /// </summary>
        internal TeleMessageLib.IMMSComposer ocx = null;
        
        
        /// <summary>
        /// Hidden from designer serialization, so the value is read from the live control and not
        /// written into form code. DispId gives the property's COM dispatch identifier.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
       	[DispId(3)]
        public virtual string SMIL
        {
			get 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("SMIL", AxHost.ActiveXInvokeKind.PropertyGet);
                }
          		return ocx.SMIL;
            }
		}
        
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [DispId(4)]
        public virtual int MediaObjectCount
        {
			get 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("MediaObjectCount", AxHost.ActiveXInvokeKind.PropertyGet);
                }
          		return ocx.MediaObjectCount;
            }
		}
        
        
        /// <summary>
        /// Read-write int that is passed through in both directions. No range is checked here, so
        /// any value reaches the control as it is.
        /// </summary>
        [DispId(6)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual int AdvancedMode
        {
			get 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("AdvancedMode", AxHost.ActiveXInvokeKind.PropertyGet);
                }
          		return ocx.AdvancedMode;
            }
			set 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("AdvancedMode", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.AdvancedMode = value;
            }
		}
        
        
        [DispId(7)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual int SilentMode
        {
			get 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("SilentMode", AxHost.ActiveXInvokeKind.PropertyGet);
                }
          		return ocx.SilentMode;
            }
			set 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("SilentMode", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.SilentMode = value;
            }
		}
        
        
        /// <summary>
        /// Read-only and returned as the uint that the interface reports, so it cannot be negative
        /// at this level.
        /// </summary>
        [DispId(8)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual uint MessageSize
        {
			get 
			{
				if (ocx == null) 
				{
					throw new AxHost.InvalidActiveXStateException("MessageSize", AxHost.ActiveXInvokeKind.PropertyGet);
                }
          		return ocx.MessageSize;
            }
		}
        
        
        public virtual void AddMediaObject(string fileName)
        {
			if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("AddMediaObject", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.AddMediaObject(fileName);
        }
        
        
        /// <summary>
        /// Overload that takes only the output directory and fills the other two Save parameters
        /// with fixed values.
        /// </summary>
        public virtual void Save(string sOutputDirectory)
        {
        	if (ocx == null)
	        {
    	    	throw new AxHost.InvalidActiveXStateException("Save", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	// The arguments follow the interface's Save parameter order: the directory, then the
        	// int flag set to 0, then the SMIL file name "multimedia.smil".
        	System.Object[] args = new System.Object[3];
        	args[0] = sOutputDirectory;
        	args[1] = 0;
        	args[2] = "multimedia.smil";
        	System.Type targ = typeof(TeleMessageLib.IMMSComposer);
        	// Looks up Save on the interface type and calls it through reflection. Any exception
        	// Save throws therefore arrives wrapped in TargetInvocationException, unlike the
        	// direct call in the three-argument overload.
        	System.Reflection.MethodInfo m = targ.GetMethod("Save");
        	m.Invoke(ocx, args);
        }
        
        
        /// <summary>
        /// Passes the arguments straight through. bSaveSMIL is an int, and this wrapper gives its
        /// value no meaning.
        /// </summary>
        public virtual void Save(string sOutputDirectory, int bSaveSMIL, string sSmilFile)
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("Save", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.Save(sOutputDirectory, bSaveSMIL, sSmilFile);
        }
        
        
        /// <summary>
        /// The index is not compared with MediaObjectCount here, so handling of an out-of-range
        /// index is left to the control.
        /// </summary>
        public virtual string get_MediaObject(int nIndex)
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("get_MediaObject", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	string ret = ocx.get_MediaObject(nIndex);
        	return ret;
        }
        
        
        public virtual void PreviewPlay()
        {
			if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("PreviewPlay", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.PreviewPlay();
        }
        
        
        public virtual void PreviewStop()
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("PreviewStop", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.PreviewStop();
        }
        
        
        public virtual void Configuration()
        {
			if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("Configuration", AxHost.ActiveXInvokeKind.MethodInvoke);
      		}
        	ocx.Configuration();
        }
        
        
        public virtual void Initialize()
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("Initialize", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.Initialize();
        }
        
        
        /// <summary>
        /// The slide index is not checked against GetSlideCount, and the same holds for the other
        /// slide methods below.
        /// </summary>
        public virtual void AddTextToSlide(int nIndex, string text)
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("AddTextToSlide", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.AddTextToSlide(nIndex, text);
        }
        
        
        public virtual void AddSoundToSlide(int nIndex, string fileName)
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("AddSoundToSlide", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.AddSoundToSlide(nIndex, fileName);
		}
        
        
        public virtual int GetSlideCount()
        {
			if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("GetSlideCount", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	int ret = ocx.GetSlideCount();
        	return ret;
        }
        
        
        public virtual void PreviewPause()
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("PreviewPause", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.PreviewPause();
        }
        
        
        /// <summary>
        /// Returns the control's int result as it is instead of converting it to bool.
        /// </summary>
        public virtual int IsPlaying()
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("IsPlaying", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	int ret = ocx.IsPlaying();
        	return ret;
        }
        
        
        /// <summary>
        /// Returns whatever int the control reports for the new slide, without interpreting it.
        /// </summary>
        public virtual int AddNewSlide()
        {
			if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("AddNewSlide", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	int ret = ocx.AddNewSlide();
        	return ret;
        }
        
        
        public virtual void AddImageToSlide(int nIndex, string fileName)
        {
			if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("AddImageToSlide", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.AddImageToSlide(nIndex, fileName);
        }
        
        
        public virtual void DeleteSlide(int nIndex)
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("DeleteSlide", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
        	ocx.DeleteSlide(nIndex);
        }
        
        
        public virtual void AddVideoToSlide(int nIndex, string fileName)
        {
        	if (ocx == null) 
			{
				throw new AxHost.InvalidActiveXStateException("AddVideoToSlide", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
       		ocx.AddVideoToSlide(nIndex, fileName);
        }


        /// <summary>
        /// AxHost calls this override once the ActiveX instance exists. It is the only place where
        /// ocx is assigned.
        /// </summary>
        protected override void AttachInterfaces()
        {
            try
            {
                // Any exception, including an InvalidCastException when the object lacks
                // IMMSComposer, is swallowed. ocx then stays null, so later calls throw
                // InvalidActiveXStateException.
                this.ocx = (TeleMessageLib.IMMSComposer) this.GetOcx();
            }
            catch (Exception)
            {
            }
        }
    }
}
