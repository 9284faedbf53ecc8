/*
 * Shows every mail folder under the Inbox's parent as a checked list and saves the checked ones.
 * The constructor reads the saved selection, then walks the folder tree recursively through
 * AddFolder and ticks each path found in it. OK_Click writes the checked paths back and turns
 * forwarding on only when at least one folder was chosen.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using TM;
using TM.Config;
using Exception = System.Exception;

namespace DalvoNix.GUI
{
    /// <summary>
    /// Lets the user choose the folders whose new mail is forwarded to the phone. The choice is
    /// stored in the registry value "ManagedFolders" as ';'-separated paths relative to the store
    /// root (e.g. "Inbox\facebook"), the format Connect.GetFoldersNames reads.
    /// </summary>
    public class ManageNotifyFolders : Form
    {
        private CheckedListBox foldersList = new CheckedListBox();

        public ManageNotifyFolders()
        {
            Text = "Email Forwarding - choose folders to monitor";
            Width = 360;
            Height = 400;
            StartPosition = FormStartPosition.CenterScreen;
            foldersList.Dock = DockStyle.Fill;
            foldersList.CheckOnClick = true;

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 85 };
            ok.Click += OK_Click;
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(foldersList);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            // Splitting an empty stored string yields one empty entry, which matches no folder
            // path, so nothing starts checked.
            List<string> chosen = new List<string>(Cloud.get_RegString("ManagedFolders", "").Split(';'));
            try
            {
                // Paths are built from the Inbox's parent downward, so they are relative to the
                // store root, as the saved format requires.
                MAPIFolder root = Connect.TheConnect.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Parent as MAPIFolder;
                foreach (MAPIFolder folder in root.Folders)
                    AddFolder(folder, "", chosen);
            }
            catch (Exception ex)
            {
                LoggerClass.LoggerObj.error("Error listing the mail folders", ex);
            }
        }

        private void AddFolder(MAPIFolder folder, string parentPath, List<string> chosen)
        {
            // The depth-first walk lists each folder before its subfolders, giving for example
            // Inbox followed by Inbox\facebook.
            string path = parentPath + folder.Name;
            foldersList.Items.Add(path, chosen.Contains(path));
            foreach (MAPIFolder sub in folder.Folders)
                AddFolder(sub, path + "\\", chosen);
        }

        private void OK_Click(object sender, EventArgs e)
        {
            List<string> names = new List<string>();
            foreach (object item in foldersList.CheckedItems)
                names.Add(item.ToString());
            // Only checked items are saved, so an empty selection stores an empty string.
            Cloud.set_RegString("ManagedFolders", string.Join(";", names.ToArray()));
            LoggerClass.LoggerObj.user("Email Forwarding: user chose the folders \"" + string.Join(";", names.ToArray()) + "\"");
            // This only sets the flag; the folders are watched through
            // Connect.AddEventsToForwardedFolders.
            Connect.TheConnect._EnableEmailForwarding = names.Count > 0;
        }
    }
}
