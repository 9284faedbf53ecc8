/*
 * Hosts an ActiveX MMS composer in a dialog where the user builds slides, then either saves the
 * control's state or discards it. One constructor starts empty. The other restores state from a
 * file through a BinaryFormatter whose binder admits only two types. SaveAndClose serializes the
 * control's OcxState to Multimedia.tmmms in the temp directory, then sets the flag and path that
 * callers read through ClientPressedSave and XmlFile. FormClosing asks for confirmation when
 * unsaved slides would be lost, and deletes that file on confirmation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AxTeleMessageLib;
using TeleMessage;
using TMSGRECORDERLib;
using System.IO;
using System.Runtime.Serialization;
using TM;

namespace DalvoNix
{
    //this form will be visible during the actual slide creation, in the inspector.

    public class MMSAddMutlimediaForm : Form
    {
        private System.ComponentModel.IContainer components;
        private AxTeleMessageLib.AxMMSComposer MMSComposer1;
        private System.Windows.Forms.Button FinishButton;
        private System.Windows.Forms.Button DiscardButton;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newPresentationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveCloseToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem discardToolStripMenuItem;

        /// <summary>
        /// Directory holding Multimedia.tmmms; both constructors set it, and SaveAndClose and
        /// FormClosing build the same file path from it.
        /// </summary>
        System.IO.DirectoryInfo Tempdir;

        /// <summary>
        /// Both constructors create this formatter, but only the editing constructor attaches
        /// OcxStateBinder, which affects reading back.
        /// </summary>
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter;

        //only the control state type and its raw data may be read back from a saved file
        private sealed class OcxStateBinder : SerializationBinder
        {
            /// <summary>
            /// Compares only the full type name and ignores assemblyName; any name other than the
            /// two listed throws, which stops Deserialize at the first unexpected type.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(AxHost.State).FullName)
                    return typeof(AxHost.State);
                if (typeName == typeof(byte[]).FullName)
                    return typeof(byte[]);
                throw new SerializationException("Unexpected type in multimedia file: " + typeName);
            }
        }

        /// <summary>
        /// MMSComposer1 is disposed whether or not disposing is true, after the designer container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            MMSComposer1.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MMSAddMutlimediaForm));
            this.FinishButton = new System.Windows.Forms.Button();
            this.DiscardButton = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newPresentationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveCloseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.discardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MMSComposer1 = new AxTeleMessageLib.AxMMSComposer();
            this.menuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MMSComposer1)).BeginInit();
            this.SuspendLayout();
            // 
            // FinishButton
            // 
            this.FinishButton.Location = new System.Drawing.Point(473, 506);
            this.FinishButton.Name = "FinishButton";
            this.FinishButton.Size = new System.Drawing.Size(75, 23);
            this.FinishButton.TabIndex = 1;
            this.FinishButton.UseVisualStyleBackColor = true;
            this.FinishButton.Click += new System.EventHandler(this.FinishButton_Click);
            // 
            // DiscardButton
            // 
            this.DiscardButton.Location = new System.Drawing.Point(392, 506);
            this.DiscardButton.Name = "DiscardButton";
            this.DiscardButton.Size = new System.Drawing.Size(75, 23);
            this.DiscardButton.TabIndex = 2;
            this.DiscardButton.UseVisualStyleBackColor = true;
            this.DiscardButton.Click += new System.EventHandler(this.DiscardButton_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.optionsToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(560, 24);
            this.menuStrip1.TabIndex = 3;
            this.menuStrip1.Text = "menuStrip1";
            this.menuStrip1.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menuStrip1_ItemClicked);
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newPresentationToolStripMenuItem,
            this.saveCloseToolStripMenuItem,
            this.discardToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(12, 20);
            // 
            // newPresentationToolStripMenuItem
            // 
            this.newPresentationToolStripMenuItem.Name = "newPresentationToolStripMenuItem";
            this.newPresentationToolStripMenuItem.Size = new System.Drawing.Size(78, 22);
            this.newPresentationToolStripMenuItem.Click += new System.EventHandler(this.newPresentationToolStripMenuItem_Click);
            // 
            // saveCloseToolStripMenuItem
            // 
            this.saveCloseToolStripMenuItem.Name = "saveCloseToolStripMenuItem";
            this.saveCloseToolStripMenuItem.Size = new System.Drawing.Size(78, 22);
            this.saveCloseToolStripMenuItem.Click += new System.EventHandler(this.saveCloseToolStripMenuItem_Click);
            // 
            // discardToolStripMenuItem
            // 
            this.discardToolStripMenuItem.Name = "discardToolStripMenuItem";
            this.discardToolStripMenuItem.Size = new System.Drawing.Size(78, 22);
            this.discardToolStripMenuItem.Click += new System.EventHandler(this.discardToolStripMenuItem_Click);
            // 
            // optionsToolStripMenuItem
            // 
            this.optionsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsToolStripMenuItem});
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Size = new System.Drawing.Size(12, 20);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(78, 22);
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // MMSComposer1
            // 
            this.MMSComposer1.Enabled = true;
            this.MMSComposer1.Location = new System.Drawing.Point(0, 30);
            this.MMSComposer1.Name = "MMSComposer1";
            this.MMSComposer1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("MMSComposer1.OcxState")));
            this.MMSComposer1.Size = new System.Drawing.Size(889, 446);
            this.MMSComposer1.TabIndex = 0;
            // 
            // MMSAddMutlimediaForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 541);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.DiscardButton);
            this.Controls.Add(this.FinishButton);
            this.Controls.Add(this.MMSComposer1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MMSAddMutlimediaForm";
            this.Load += new System.EventHandler(this.MMSAddMutlimediaForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MMSAddMutlimediaForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.MMSComposer1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        //constructor for Creastion of MMS Slide
        public MMSAddMutlimediaForm(DirectoryInfo tempdir)
        {
            // Must run first because it creates MMSComposer1 and assigns its designer-resource
            // state.
            InitializeComponent();

            Tempdir = tempdir;

            formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        }

        //constructor for Editing of previously saved MMS Slide
        public MMSAddMutlimediaForm(DirectoryInfo tempdir, FileInfo SMILFile)
        {
            // Runs before the load below so the restored state replaces the designer state on an
            // existing control.
            InitializeComponent();

            Tempdir = tempdir;

            formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Binder = new OcxStateBinder();

            using (FileStream fs = File.OpenRead(SMILFile.FullName))
            {
                // The "as" cast yields null when the stream holds an object that is not
                // AxHost.State, which the check below turns into an exception.
                MMSComposer1.OcxState = formatter.Deserialize(fs) as AxHost.State;
            }

            if (MMSComposer1.OcxState == null)
            {
                throw new Exception("huh?");
            }

        }

        /// <summary>
        /// Finish and the Save &amp; Close menu item share SaveAndClose.
        /// </summary>
        private void FinishButton_Click(object sender, EventArgs e)
        {
            LoggerClass.LoggerObj.user("MMS Composer: user clicked on the \"Finish\" button");
            SaveAndClose();
            
        }

        /// <summary>
        /// Close raises FormClosing, which may prompt and cancel the close when unsaved slides
        /// exist.
        /// </summary>
        private void DiscardButton_Click(object sender, EventArgs e)
        {
            LoggerClass.LoggerObj.user("MMS Composer: user clicked on the \"Discard\" button");
            Close();
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoggerClass.LoggerObj.user("MMS Composer: user selected the \"Settings\" menu option");
            //settings
            MMSComposer1.Configuration();
        }

        private void saveCloseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoggerClass.LoggerObj.user("MMS Composer: user selected the \"Save & Close\" menu option");
            SaveAndClose();
        }

        /// <summary>
        /// Stays false when there are zero slides or the write throws.
        /// </summary>
        private bool _ClientSaved = false;
        /// <summary>
        /// This is true only after SaveAndClose wrote the file of at least one slide.
        /// </summary>
        public bool ClientPressedSave { get { return _ClientSaved; } }

        /// <summary>
        /// Null until a successful save; then it holds the full path of Multimedia.tmmms.
        /// </summary>
        private string _XmlFile;
        public string XmlFile { get { return _XmlFile; } }

        private void SaveAndClose()
        {
            // With zero slides the form closes without writing, and FormClosing skips its prompt
            // because the count is zero.
            if (MMSComposer1.GetSlideCount() == 0)
            {
                //Cancel
                Close();
                return;
            }

            try
            {
                // The path is the directory plus a backslash plus the file name; for C:\Temp\x
                // this gives C:\Temp\x\Multimedia.tmmms, the same path FormClosing deletes.
                using (System.IO.Stream smilFile = System.IO.File.OpenWrite(Tempdir.FullName + @"\" + @"Multimedia.tmmms"))
                {
                    formatter.Serialize(smilFile, MMSComposer1.OcxState);
                }

                // The flag and path are set, once the file is written, before Close because
                // FormClosing reads _ClientSaved to decide whether to prompt.
                _ClientSaved = true;
                _XmlFile = Tempdir.FullName + @"\" + @"Multimedia.tmmms";
            }
            catch (Exception ex)
            {
                // On failure the flag stays false, so the Close below reaches the FormClosing
                // prompt, where "No" keeps the form open and "Yes" deletes the file.
                LoggerClass.LoggerObj.error(ex);
            }

            Close();
        }

        private void discardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoggerClass.LoggerObj.user("MMS Composer: user selected the \"Discard\" menu option");
            //Cancel

            Close();
        }

        private void newPresentationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoggerClass.LoggerObj.user("MMS Composer: user selected the \"New Presentation\" menu option");

            // With zero slides nothing happens; otherwise Initialize runs only when the user
            // answers Yes.
            if (MMSComposer1.GetSlideCount() != 0)
            {
                if (MessageBox.Show(
                        TM.Config.Globals.MMSSettings.ConfirmMMSDiscard,
                        TM.Config.Globals.MMSSettings.MMSComposerTitle,
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    MMSComposer1.Initialize();
                }
            }
        }

        private void menuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        /// <summary>
        /// All visible texts come from MMSSettings, and the Options menu is shown only when
        /// VisibleMMSOptions is true.
        /// </summary>
        private void MMSAddMutlimediaForm_Load(object sender, EventArgs e)
        {
            FinishButton.Text = TM.Config.Globals.MMSSettings.MmsEditFrmButtonOK;
            DiscardButton.Text = TM.Config.Globals.MMSSettings.MmsEditFrmButtonCancel;

            fileToolStripMenuItem.Text =TM.Config.Globals.MMSSettings.MmsEditFrmMenuFilePopup;
            newPresentationToolStripMenuItem.Text = TM.Config.Globals.MMSSettings.MmsEditFrmMenuFileNewMms;
            saveCloseToolStripMenuItem.Text = TM.Config.Globals.MMSSettings.MmsEditFrmMenuFileOK;
            discardToolStripMenuItem.Text = TM.Config.Globals.MMSSettings.MmsEditFrmMenuFileCancel;

            optionsToolStripMenuItem.Text = TM.Config.Globals.MMSSettings.MmsEditFrmMenuOptionsPopup;
            optionsToolStripMenuItem.Visible = TM.Config.Globals.MMSSettings.VisibleMMSOptions;
            settingsToolStripMenuItem.Text = TM.Config.Globals.MMSSettings.MmsEditFrmMenuOptionsSettings;


            this.Text = TM.Config.Globals.MMSSettings.MMSComposerTitle;
        }

        /// <summary>
        /// Lets the caller reach the composer control, for example to read its state after the
        /// dialog closes.
        /// </summary>
        public AxTeleMessageLib.AxMMSComposer MMSComposer
        {
            get { return MMSComposer1; }
        }

        private void MMSAddMutlimediaForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The prompt appears only while the form is shown, nothing was saved and at least one
            // slide exists. SaveAndClose sets _ClientSaved, once the file is written, before calling
            // Close, so the save path never asks here and never deletes the file it just wrote.
            if ((this.Visible) && (!this._ClientSaved)
                && (MMSComposer1.GetSlideCount() != 0))
            {
                // "No" sets e.Cancel so the form stays open with its slides; "Yes" goes on to
                // remove any saved file.
                if (MessageBox.Show(
                        TM.Config.Globals.MMSSettings.ConfirmMMSDiscard,
                        TM.Config.Globals.MMSSettings.MMSComposerTitle,
                        MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    LoggerClass.LoggerObj.user("MMS Composer: user canceled discrading the MMS");
                    e.Cancel = true;
                    return;
                }

                LoggerClass.LoggerObj.user("MMS Composer: user confirmed discrading the MMS");

                // Removes a Multimedia.tmmms left in Tempdir, such as one written by an earlier
                // save, so a discarded session leaves no saved file behind.
                if (System.IO.File.Exists(Tempdir.FullName + @"\" + @"Multimedia.tmmms"))
                    System.IO.File.Delete(Tempdir.FullName + @"\" + @"Multimedia.tmmms");
            }


        }
    }
}
