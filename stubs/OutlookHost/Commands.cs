// Stand-in for the Outlook program: the typed commands (the grammar is in the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    static partial class Program
    {
        static XmlDocument ribbonXml;
        /// <summary>
        /// Office.HostRibbonUI is a class of this host only: the Office library defines just the
        /// IRibbonUI interface. Here its TakeCalls result is printed as the list of controls the
        /// add-in invalidated.
        /// </summary>
        static readonly Office.HostRibbonUI ribbonUI = new Office.HostRibbonUI();

        static void Run(string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            string first = arg.Split(' ')[0], rest = arg.Substring(first.Length).Trim();
            string[] p = arg.Split('|').Select(s => s.Trim()).Concat(new[] { "", "", "" }).ToArray();
            switch (name = name.ToLowerInvariant())
            {
                case "bars":
                    foreach (Office.CommandBar bar in arg == "compose" ? Inspector().CommandBars : explorer.CommandBars)
                    {
                        Say("bar \"" + bar.Name + "\" visible=" + bar.Visible + " position=" + (int)bar.Position + " row=" + bar.RowIndex + " top/left=" + bar.Top + "/" + bar.Left);
                        ListControls(bar, "  ");
                    }
                    break;
                case "click":
                case "combo":
                    Office.CommandBarControl control = FindControl(first);
                    if (name == "combo")
                        ((Office.CommandBarComboBox)control).Text = rest;
                    control.Execute();
                    Say(Describe(control));
                    break;
                case "new":
                    Outlook.MailItem created = (Outlook.MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
                    created.Display(false);
                    Say("compose window \"" + created.GetInspector.Caption + "\"");
                    break;
                case "to":
                case "cc":
                case "bcc":
                    foreach (string address in arg.Split(';').Where(a => a.Trim() != ""))
                    {
                        Outlook.Recipient recipient = Mail().Recipients.Add(address.Trim());
                        recipient.Resolve();
                        recipient.Type = name == "to" ? 1 : name == "cc" ? 2 : 3; // olTo, olCC, olBCC
                        Say(Describe(recipient));
                    }
                    break;
                case "subject":
                    Mail().Subject = arg;
                    break;
                case "body":
                    Mail().Body = arg.Replace("\\n", "\r\n");
                    break;
                case "attach":
                    Say(Mail().Attachments.Add(System.IO.Path.GetFullPath(arg), Outlook.OlAttachmentType.olByValue).Size + " bytes");
                    break;
                case "show":
                    Describe(Mail(), "");
                    break;
                case "ribbon":
                    XmlDocument doc = LoadRibbon();
                    Say("invalidated: " + string.Join(", ", ribbonUI.TakeCalls().Distinct()));
                    foreach (XmlElement e in doc.GetElementsByTagName("*").Cast<XmlElement>().Where(e => e.HasAttribute("id")))
                        Say(Describe(e));
                    break;
                case "press":
                    Press(first, rest);
                    break;
                case "send":
                    Outlook.MailItem mail = Mail();
                    ((Outlook._MailItem)mail).Send();
                    Outlook.MAPIFolder folder = mail.Parent as Outlook.MAPIFolder;
                    Say((mail.Sent ? "sent" : "cancelled") + ", in " + (folder == null ? "no folder" : folder.FolderPath));
                    break;
                case "close":
                    Inspector().Close(Outlook.OlInspectorClose.olDiscard);
                    break;
                case "deliver":
                    // Outlook's Application has no DeliverMail, FireReminder or FindFolder method.
                    // These exist only on this host's Application, so the deliver, reminder,
                    // folders and mkfolder commands have no counterpart in Outlook itself.
                    Describe(app.DeliverMail(p[0], p[1], p[2], p[3].Replace("\\n", "\r\n")), "");
                    break;
                case "reminder":
                    Describe(app.FireReminder(p[0], p[1] == "" ? DateTime.Now : DateTime.Parse(p[1], CultureInfo.InvariantCulture)), "");
                    break;
                case "folders":
                    ListFolder(app.FindFolder(""));
                    break;
                case "mkfolder":
                    int slash = arg.LastIndexOf('\\');
                    Say(app.FindFolder(slash < 0 ? "" : arg.Substring(0, slash)).Folders.Add(arg.Substring(slash + 1)).FolderPath);
                    break;
                case "dl":
                    // AddDistList exists only on this host's Session; Outlook's NameSpace has no
                    // such method.
                    Say(Describe(app.Session.AddDistList(p[0], p[1].Split(';').Select(m => m.Trim()).Where(m => m != ""))));
                    break;
                case "dialog":
                    Form dialog = Dialog();
                    Say("dialog \"" + dialog.Text + "\" (" + dialog.GetType().Name + ")");
                    int number = 0;
                    foreach (Control c in DialogControls(dialog))
                        Say("  #" + ++number + " " + Describe(c));
                    break;
                case "type":
                    DialogControls(Dialog())[int.Parse(first.TrimStart('#')) - 1].Text = rest;
                    break;
                case "check":
                    Check(arg.EndsWith(" off") ? arg.Substring(0, arg.Length - 4).Trim() : arg, !arg.EndsWith(" off"));
                    break;
                case "push":
                    DialogControls(Dialog()).OfType<Button>().First(b => b.Text.Replace("&", "") == arg).PerformClick();
                    break;
                case "quit":
                    foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != mainForm).ToArray())
                        f.Close();
                    ShutDown();
                    mainForm.BeginInvoke(new Action(Exit));
                    break;
                default:
                    throw new ArgumentException("unknown command \"" + name + "\" (see the README)");
            }
        }

        static Outlook.InspectorClass Inspector()
        {
            Outlook.InspectorClass inspector = (Outlook.InspectorClass)app.ActiveInspector();
            if (inspector == null)
                throw new InvalidOperationException("no compose window is open");
            return inspector;
        }

        static Outlook.MailItem Mail() { return (Outlook.MailItem)Inspector().CurrentItem; }

        static Office.CommandBarControl FindControl(string tag)
        {
            Office.CommandBarControl control = explorer.CommandBars.FindControl(Type.Missing, Type.Missing, tag, Type.Missing);
            if (control == null && app.ActiveInspector() != null)
                control = Inspector().CommandBars.FindControl(Type.Missing, Type.Missing, tag, Type.Missing);
            // The Outlook 2003 compose toolbar names its controls by the Parameter of Controls.Add.
            if (control == null && app.ActiveInspector() != null)
                control = Inspector().CommandBars.Cast<Office.CommandBar>().SelectMany(b => b.Controls.Cast<Office.CommandBarControl>()).FirstOrDefault(c => c.Parameter == tag);
            if (control == null)
                throw new ArgumentException("no control with tag \"" + tag + "\"");
            return control;
        }

        static void ListControls(Office.CommandBar bar, string indent)
        {
            foreach (Office.CommandBarControl control in bar.Controls)
            {
                Say(indent + Describe(control));
                if (control is Office.CommandBarPopup popup)
                    ListControls(popup.CommandBar, indent + "  ");
            }
        }

        // A toggle's state shows as its picture, whose text is the image name.
        static string Describe(Office.CommandBarControl c)
        {
            string text = c.Type.ToString().Substring(10) + " \"" + c.Caption + "\" tag=" + c.Tag + " tip=\"" + c.TooltipText + "\" visible=" + c.Visible + " enabled=" + c.Enabled;
            if (c.Parameter != null)
                text += " parameter=" + c.Parameter;
            if (c is Office.CommandBarButton button && button.Picture != null)
                text += " picture=" + button.Picture;
            if (c is Office.CommandBarComboBox combo)
                text += " text=\"" + combo.Text + "\" items=" + string.Join("|", Enumerable.Range(1, combo.ListCount).Select(combo.get_List));
            return text;
        }

        // The add-in's compose ribbon, read once; its onLoad gets the host's IRibbonUI.
        static XmlDocument LoadRibbon()
        {
            if (ribbonXml != null)
                return ribbonXml;
            if (!HasRibbon)
                throw new InvalidOperationException("Outlook " + app.Version + " has no ribbon");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(((Office.IRibbonExtensibility)addin).GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            ribbonXml = doc;
            if (doc.DocumentElement.HasAttribute("onLoad"))
                Call(doc.DocumentElement.GetAttribute("onLoad"), ribbonUI);
            return doc;
        }

        static object Call(string callback, params object[] args)
        {
            MethodInfo method = addin.GetType().GetMethod(callback);
            if (method == null)
                throw new MissingMethodException(addin.GetType().Name, callback);
            return method.Invoke(addin, args);
        }

        static Office.HostRibbonControl RibbonControl(XmlElement e)
        {
            // In Office, IRibbonControl is an interface whose Id, Tag and Context can only be
            // read. This host builds a settable object instead and fills it from the element's
            // attributes and the active inspector.
            return new Office.HostRibbonControl { Id = e.GetAttribute("id"), Tag = e.GetAttribute("tag"), Context = app.ActiveInspector() };
        }

        // A ribbon element as the add-in describes it now: each get* callback is called (without
        // one, the static attribute is shown).
        static string Describe(XmlElement e)
        {
            Office.HostRibbonControl control = RibbonControl(e);
            string text = e.LocalName + " " + control.Id;
            foreach (string what in new[] { "label", "visible", "supertip", "image", "text", "pressed" })
            {
                string callback = "get" + char.ToUpperInvariant(what[0]) + what.Substring(1);
                if (e.HasAttribute(callback))
                    text += " " + what + "=\"" + Value(() => Call(e.GetAttribute(callback), control)) + "\"";
                else if (e.HasAttribute(what))
                    text += " " + what + "=\"" + e.GetAttribute(what) + "\"";
            }
            if (e.HasAttribute("getItemCount"))
                text += " items=" + Value(() => string.Join("|", Enumerable.Range(0, (int)Call(e.GetAttribute("getItemCount"), control))
                    .Select(i => Call(e.GetAttribute("getItemLabel"), control, i))));
            return text;
        }

        static string Value(Func<object> get)
        {
            try
            {
                object value = get();
                return value == null ? "null" : value.ToString();
            }
            catch (Exception ex)
            {
                return "error: " + Message(ex);
            }
        }

        // A button's onAction, a toggle's onAction with the new state (the given one, or the
        // opposite of getPressed), a combo box's onChange with the text.
        static void Press(string id, string value)
        {
            XmlElement e = LoadRibbon().GetElementsByTagName("*").Cast<XmlElement>().First(x => x.GetAttribute("id") == id);
            Office.HostRibbonControl control = RibbonControl(e);
            if (e.LocalName == "toggleButton")
            {
                bool pressed = value != "" ? value == "on" || value == "true" : !(e.HasAttribute("getPressed") && (bool)Call(e.GetAttribute("getPressed"), control));
                Call(e.GetAttribute("onAction"), control, pressed);
            }
            else if (e.HasAttribute("onChange"))
                Call(e.GetAttribute("onChange"), control, value);
            else
                Call(e.GetAttribute("onAction"), control);
            Say(Describe(e));
        }

        static void ListFolder(Outlook.MAPIFolder folder)
        {
            Say(folder.FolderPath + " (" + folder.Items.Count + " items)" + (folder.WebViewOn ? " web view " + folder.WebViewURL : ""));
            foreach (object item in folder.Items)
                Describe(item, "  ");
            foreach (Outlook.MAPIFolder sub in folder.Folders)
                ListFolder(sub);
        }

        static void Describe(object item, string indent)
        {
            Outlook.MailItem mail = item as Outlook.MailItem;
            if (mail == null)
            {
                Outlook.AppointmentItem appointment = (Outlook.AppointmentItem)item;
                Say(indent + "appointment " + appointment.EntryID + " subject=\"" + appointment.Subject + "\" start=" + appointment.Start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                return;
            }
            Say(indent + "mail " + (mail.EntryID ?? "(not saved)") + " from=\"" + mail.SenderName + " <" + mail.SenderEmailAddress + ">\" subject=\"" + mail.Subject + "\" sent=" + mail.Sent);
            Say(indent + "  body: " + mail.Body.Replace("\r", "").Replace("\n", "\\n"));
            foreach (Outlook.Recipient recipient in mail.Recipients)
                Say(indent + "  " + Describe(recipient));
            foreach (Outlook.Attachment attachment in mail.Attachments)
                Say(indent + "  attachment " + attachment.FileName + " \"" + attachment.DisplayName + "\" " + attachment.Size + " bytes");
        }

        static string Describe(Outlook.Recipient r)
        {
            return ((Outlook.OlMailRecipientType)r.Type).ToString().Substring(2).ToLowerInvariant() + " " + r.Name + " <" + r.Address + ">"
                + (r.Resolved ? " " + Describe(r.AddressEntry) : " (unresolved)");
        }

        static string Describe(Outlook.AddressEntry entry)
        {
            string text = "[" + entry.ID + " " + entry.DisplayType + " \"" + entry.Name + "\" " + entry.Address;
            if (entry.Members != null)
                text += ": " + string.Join(", ", entry.Members.Cast<Outlook.AddressEntry>().Select(m => m.Name + " <" + m.Address + ">"));
            return text + "]";
        }

        // The newest open window other than the main one.
        static Form Dialog()
        {
            Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f != mainForm);
            if (dialog == null)
                throw new InvalidOperationException("no dialog is open");
            return dialog;
        }

        static List<Control> DialogControls(Control parent)
        {
            List<Control> found = new List<Control>();
            foreach (Control c in parent.Controls)
            {
                if (c.Controls.Count == 0 || c is ListControl || c is TextBoxBase || c is UpDownBase)
                    found.Add(c);
                else
                    found.AddRange(DialogControls(c));
            }
            return found;
        }

        static string Describe(Control c)
        {
            string text = c.GetType().Name + " \"" + c.Text + "\"";
            if (c is CheckBox box)
                text += " checked=" + box.Checked;
            if (c is CheckedListBox list)
                text += " items: " + string.Join(", ", list.Items.Cast<object>().Select((item, i) => (list.GetItemChecked(i) ? "[x] " : "[ ] ") + item));
            return text;
        }

        // Ticks (or with "off" clears) the check box or checked-list item with this text.
        static void Check(string text, bool on)
        {
            foreach (Control c in DialogControls(Dialog()))
            {
                if (c is CheckBox box && box.Text.Replace("&", "") == text)
                {
                    box.Checked = on;
                    return;
                }
                CheckedListBox list = c as CheckedListBox;
                int index = list == null ? -1 : list.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(text);
                if (index >= 0)
                {
                    list.SetItemChecked(index, on);
                    return;
                }
            }
            throw new ArgumentException("nothing to check named \"" + text + "\"");
        }
    }
}
