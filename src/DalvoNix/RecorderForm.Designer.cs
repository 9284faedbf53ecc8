namespace DalvoNix
{
    public class RecorderForm : System.Windows.Forms.Form
    {
        public static string TempFileName = "Rec";
        public static string TempFileExtension = "wav";
        public static string DefaultFileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Garravo\garravo.wav";
        
        #region Components
        private System.ComponentModel.IContainer components;
        #endregion

        #region Constructor
        public RecorderForm()
        {
            InitializeComponent();
        }
        #endregion

        #region Events
        private void RecorderForm_Load(object sender, System.EventArgs e)
        {
            RecorderObj.SetSoundFile(TempFileName + System.DateTime.Now.ToString("MMddyy-HHmmss") + "." + TempFileExtension);
        }
        #endregion

        #region Properties
        public AxTMSGRECORDERLib.AxtmsgRec RecorderObj
        {
            get { return axtmsgRec1; }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RecorderForm));
            this.axtmsgRec1 = new AxTMSGRECORDERLib.AxtmsgRec();
            ((System.ComponentModel.ISupportInitialize)(this.axtmsgRec1)).BeginInit();
            this.SuspendLayout();
            // 
            // axtmsgRec1
            // 
            this.axtmsgRec1.Enabled = true;
            this.axtmsgRec1.Location = new System.Drawing.Point(0, 0);
            this.axtmsgRec1.Name = "axtmsgRec1";
            this.axtmsgRec1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axtmsgRec1.OcxState")));
            this.axtmsgRec1.Size = new System.Drawing.Size(256, 36);
            this.axtmsgRec1.TabIndex = 0;
            // 
            // RecorderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(230, 36);
            this.Controls.Add(this.axtmsgRec1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "RecorderForm";
            this.Text = "New Voice Recording";
            this.Load += new System.EventHandler(this.RecorderForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.axtmsgRec1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private AxTMSGRECORDERLib.AxtmsgRec axtmsgRec1;
    }
}
