// Replacement of the gateway vendor's TeleMessage COM library: the SMS split calculator and
// the shared sign-in / settings / alert dialogs. The dialogs are plain modal WinForms dialogs
// that keep what the user chose under HKCU\Software\TeleMessage\Current.
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeleMessage
{
    public enum eWindowType { falert_check, note_check, charge_alert }

    public interface SplitClaculator
    {
        uint CalculateSplits(string text);
    }

    // Counts the SMS parts a text needs: up to 160 GSM 03.38 characters in one part, 153 per
    // part when split; 70 / 67 UTF-16 units when the text has a character outside GSM 03.38.
    // Extension characters take two places and, like surrogate pairs, are never cut in two.
    public class SplitClaculatorClass : SplitClaculator
    {
        const string Basic = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
            "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        const string Extension = "\f^{}\\[~]|€";

        // An empty text still goes out as one (empty) message.
        public uint CalculateSplits(string text)
        {
            bool unicode = false;
            foreach (char c in text)
                if (Basic.IndexOf(c) < 0 && Extension.IndexOf(c) < 0)
                    unicode = true;
            int single = unicode ? 70 : 160, part = unicode ? 67 : 153;

            int total = 0;
            foreach (char c in text)
                total += !unicode && Extension.IndexOf(c) >= 0 ? 2 : 1;
            if (total <= single)
                return 1;

            uint parts = 1;
            int used = 0;
            for (int i = 0; i < text.Length; i++)
            {
                int size = 1;
                if (unicode && char.IsHighSurrogate(text[i]) && i + 1 < text.Length)
                {
                    size = 2;
                    i++;
                }
                else if (!unicode && Extension.IndexOf(text[i]) >= 0)
                    size = 2;
                if (used + size > part)
                {
                    parts++;
                    used = 0;
                }
                used += size;
            }
            return parts;
        }
    }

    public class SharedDialogs
    {
        // A fresh key for every access: Mono's registry invalidates an open key when another
        // handle to it is closed, so none is held while a dialog is up.
        static string Get(string name, object def)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TeleMessage\Current"))
                return key.GetValue(name, def).ToString();
        }

        // null deletes the value.
        internal static void Set(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TeleMessage\Current"))
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
        }

        // Shows the login dialog; OK stores "UserName" and "Password" and returns true.
        public bool ShowLogin(object owner)
        {
            TextBox user = Field("UserName", Get("UserName", ""));
            TextBox password = Field("Password", "");
            password.UseSystemPasswordChar = true;
            using (Form f = MakeDialog("Login", true, Caption("User name:"), user, Caption("Password:"), password))
            {
                if (f.ShowDialog(owner as IWin32Window) != DialogResult.OK)
                    return false;
                Set("UserName", user.Text.Trim());
                Set("Password", password.Text);
                return true;
            }
        }

        public void ShowAbout(object owner)
        {
            string user = Get("UserName", ""), server = Get("Server", "");
            using (Form f = MakeDialog("About", false,
                Caption("DalvoNix for Outlook"),
                Caption("Sends SMS, MMS, fax and voice messages from Outlook through the messaging gateway."),
                Caption("User: " + (user == "" ? "(none)" : user)),
                Caption("Gateway: " + (server == "" ? "as set in the ini file" : server))))
                f.ShowDialog(owner as IWin32Window);
        }

        // Edits "Server" (host:port); an empty field removes it, so the ini's address is used.
        public void ShowConnectionSettings(object owner)
        {
            TextBox server = Field("Server", Get("Server", ""));
            using (Form f = MakeDialog("Connection Settings", true,
                Caption("Gateway (host:port); leave empty to use the ini file's:"), server))
            {
                f.FormClosing += (s, e) =>
                {
                    string value = server.Text.Trim();
                    int colon = value.LastIndexOf(':');
                    int port;
                    if (f.DialogResult == DialogResult.OK && value != "" &&
                        !(colon > 0 && int.TryParse(value.Substring(colon + 1), out port) && port > 0 && port < 65536))
                    {
                        MessageBox.Show(f, "Enter the gateway as host:port, for example 127.0.0.1:8765.", "Invalid address");
                        e.Cancel = true;
                        server.Focus();
                        server.SelectAll();
                    }
                };
                if (f.ShowDialog(owner as IWin32Window) == DialogResult.OK)
                    Set("Server", server.Text.Trim() == "" ? null : server.Text.Trim());
            }
        }

        // Shows the alert of the given type while its registry state is 1 and stores the
        // "Don't show again" box. The add-in passes null for a and b; the owner handle is not used.
        public void ShowCheckBoxDlg(eWindowType type, bool bidi, object a, object b, int hwndOwner)
        {
            if (Get("CheckBoxDlg_" + type, 1) == "0")
                return;

            Label text = Caption(AlertText(type));
            CheckBox box = new CheckBox { Name = "DontShowAgain", Text = "Don't show this message again", AutoSize = true };
            using (Form f = MakeDialog("Alert", false, text, box))
            {
                if (bidi)
                    f.RightToLeft = RightToLeft.Yes;
                f.ShowDialog();
            }
            SetCheckBoxDlgState(type, !box.Checked);
        }

        // true = show the alert (1), false = don't show it again (0).
        public void SetCheckBoxDlgState(eWindowType type, bool state)
        {
            Set("CheckBoxDlg_" + type, state ? 1 : 0);
        }

        // Edits the forward-MMS address; returns true when the user cancelled. valid is 1 when
        // the address is a well-formed e-mail address, else 0.
        public bool ShowEmail(ref string address, ref int valid, object owner)
        {
            TextBox box = Field("Address", address);
            using (Form f = MakeDialog("Email", true, Caption("Forward MMS replies to this e-mail address:"), box))
            {
                if (f.ShowDialog(owner as IWin32Window) != DialogResult.OK)
                    return true;
                address = box.Text.Trim();
                valid = Regex.IsMatch(address, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? 1 : 0;
                return false;
            }
        }

        static string AlertText(eWindowType type)
        {
            return type == eWindowType.falert_check
                ? "Email forwarding is on: new mail in the folders you choose is forwarded to your phone. Each forwarded message is charged to your account."
                : "Calendar reminders are on: your Outlook reminders are sent to your phone. Each reminder is charged to your account.";
        }

        static Label Caption(string text)
        {
            Label label = new Label { Text = text, Width = 300 };
            label.Height = TextRenderer.MeasureText(text, label.Font, new Size(300, 0), TextFormatFlags.WordBreak).Height + 2;
            return label;
        }

        static TextBox Field(string name, string text)
        {
            return new TextBox { Name = name, Text = text, Width = 300 };
        }

        // A fixed modal dialog: the controls one under another, then OK (and Cancel).
        internal static Form MakeDialog(string title, bool withCancel, params Control[] rows)
        {
            Form f = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen
            };
            int y = 12;
            foreach (Control c in rows)
            {
                c.Location = new Point(12, y);
                f.Controls.Add(c);
                y += (c.AutoSize ? c.PreferredSize.Height : c.Height) + 8;
            }
            Button ok = new Button { Name = "OK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(withCancel ? 156 : 237, y + 4) };
            f.Controls.Add(ok);
            f.AcceptButton = ok;
            if (withCancel)
            {
                Button cancel = new Button { Name = "Cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(237, y + 4) };
                f.Controls.Add(cancel);
                f.CancelButton = cancel;
            }
            else
                f.CancelButton = ok;
            f.ClientSize = new Size(324, y + 39);
            return f;
        }
    }

    public class SharedUtils
    {
        public void LogOut()
        {
            SharedDialogs.Set("Password", null);
        }
    }
}
