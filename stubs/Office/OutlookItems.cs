// Stand-in for the host's Outlook library (Microsoft.Office.Interop.Outlook): mail and appointment
// items with their recipients, address entries and attachments, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDisplayType { olUser = 0, olPrivateDistList = 5 }

    public enum OlAttachmentType { olByValue = 1 }

    public enum OlBodyFormat { olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }

    public enum OlMailRecipientType { olTo = 1, olCC = 2, olBCC = 3 }

    /// <summary>
    /// What mail and appointment items share: where they are filed, Save and Delete.
    /// </summary>
    public abstract class OutlookItem
    {
        internal readonly ApplicationClass app;
        internal MAPIFolder folder;
        internal bool removed;

        internal OutlookItem(ApplicationClass app) { this.app = app; }

        public Application Application { get { return app; } }
        public string EntryID { get; internal set; }
        public object Parent { get { return folder; } }
        public string Subject { get; set; } = "";

        internal abstract OlDefaultFolders SaveFolder { get; }

        /// <summary>
        /// A new item is filed in its default folder (mail: Drafts); a filed item stays put.
        /// </summary>
        public void Save()
        {
            if (folder == null && !removed)
                app.Session.GetDefaultFolder(SaveFolder).AddItem(this);
        }

        /// <summary>
        /// Moves the item to Deleted Items; an item already there is removed for good.
        /// </summary>
        public void Delete()
        {
            MAPIFolder deleted = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            if (folder != null)
                folder.Items.list.Remove(this);
            if (folder == deleted)
            {
                folder = null;
                removed = true;
            }
            else
                deleted.AddItem(this);
        }

        /// <summary>
        /// Files the item in another folder and returns it.
        /// </summary>
        public object Move(MAPIFolder DestFldr)
        {
            if (folder != null)
                folder.Items.list.Remove(this);
            DestFldr.AddItem(this);
            return this;
        }
    }

    public interface _MailItem
    {
        void Send();
    }

    public interface ItemEvents_10_Event { }

    public interface MailItem : _MailItem, ItemEvents_10_Event
    {
        Application Application { get; }
        string EntryID { get; }
        object Parent { get; }
        string Subject { get; set; }
        string Body { get; set; }
        OlBodyFormat BodyFormat { get; }
        string SenderName { get; }
        string SenderEmailAddress { get; }
        bool Sent { get; }
        bool DeleteAfterSubmit { get; set; }
        Recipients Recipients { get; }
        Attachments Attachments { get; }
        Inspector GetInspector { get; }
        void Save();
        void Delete();
        object Move(MAPIFolder DestFldr);
        void Display(object Modal);
    }

    public class MailItemClass : OutlookItem, MailItem
    {
        InspectorClass inspector;
        bool sending;

        internal MailItemClass(ApplicationClass app) : base(app)
        {
            Recipients = new Recipients(app.Session);
            SenderName = Environment.UserName;
        }

        public string Body { get; set; } = "";
        public OlBodyFormat BodyFormat { get { return OlBodyFormat.olFormatPlain; } }
        public string SenderName { get; internal set; }
        public string SenderEmailAddress { get; internal set; }
        public bool Sent { get; internal set; }
        public bool DeleteAfterSubmit { get; set; }
        public Recipients Recipients { get; }
        public Attachments Attachments { get; } = new Attachments();

        public Inspector GetInspector
        {
            get
            {
                if (inspector == null)
                    inspector = new InspectorClass(app, this);
                return inspector;
            }
        }

        public void Display(object Modal)
        {
            ((InspectorClass)GetInspector).Display();
        }

        /// <summary>
        /// Raises Application.ItemSend (not again for a Send made by an ItemSend handler). Unless
        /// cancelled, or left with no recipients (Outlook does not send such a mail), the mail is
        /// marked Sent, filed in Sent Items (dropped with DeleteAfterSubmit) and its window closes.
        /// </summary>
        public void Send()
        {
            if (Sent || removed)
                return;
            bool cancel = false;
            if (!sending)
            {
                sending = true;
                try
                {
                    cancel = app.RaiseItemSend(this);
                }
                finally
                {
                    sending = false;
                }
            }
            if (cancel || Sent || removed || Recipients.Count == 0)
                return;
            Sent = true;
            if (folder != null)
                folder.Items.list.Remove(this);
            folder = null;
            if (DeleteAfterSubmit)
                removed = true;
            else
                app.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).AddItem(this);
            if (inspector != null)
                inspector.Close(OlInspectorClose.olDiscard);
        }

        internal override OlDefaultFolders SaveFolder { get { return OlDefaultFolders.olFolderDrafts; } }
    }

    public interface AppointmentItem
    {
        string EntryID { get; }
        string Subject { get; set; }
        DateTime Start { get; set; }
    }

    public class AppointmentItemClass : OutlookItem, AppointmentItem
    {
        internal AppointmentItemClass(ApplicationClass app) : base(app) { }

        public DateTime Start { get; set; }

        internal override OlDefaultFolders SaveFolder { get { return OlDefaultFolders.olFolderCalendar; } }
    }

    public class Recipients : IEnumerable
    {
        readonly NameSpace session;
        internal readonly List<Recipient> list = new List<Recipient>();

        internal Recipients(NameSpace session) { this.session = session; }

        public int Count { get { return list.Count; } }

        /// <summary>1-based.</summary>
        public Recipient this[object Index] { get { return list[Convert.ToInt32(Index) - 1]; } }

        /// <summary>
        /// Adds an unresolved To recipient; Resolve() finds its address.
        /// </summary>
        public Recipient Add(string Name)
        {
            Recipient recipient = new Recipient(session, this, null, Name);
            list.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) { list.RemoveAt(Index - 1); }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
    }

    public class Recipient
    {
        readonly NameSpace session;
        Recipients owner;

        internal Recipient(NameSpace session, Recipients owner, AddressEntry entry, string name)
        {
            this.session = session;
            this.owner = owner;
            AddressEntry = entry;
            Name = name;
            Type = (int)OlMailRecipientType.olTo;
        }

        public string Name { get; private set; }
        public AddressEntry AddressEntry { get; private set; }
        public string Address { get { return AddressEntry == null ? "" : AddressEntry.Address; } }
        public bool Resolved { get { return AddressEntry != null; } }
        /// <summary>An OlMailRecipientType value.</summary>
        public int Type { get; set; }
        /// <summary>1-based position on the mail; 0 when not on one.</summary>
        public int Index { get { return owner == null ? 0 : owner.list.IndexOf(this) + 1; } }

        /// <summary>
        /// "Name &lt;address&gt;" or an address resolves to that address; otherwise the name must
        /// match an address-book entry (contact or distribution list).
        /// </summary>
        public bool Resolve()
        {
            if (Resolved)
                return true;
            string name, address;
            if (Split(Name, out name, out address))
                AddressEntry = session.NewEntry(name, address, OlDisplayType.olUser);
            else
                AddressEntry = session.addressBook.Find(e => string.Equals(e.Name, Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (AddressEntry != null)
                Name = AddressEntry.Name;
            return Resolved;
        }

        public void Delete()
        {
            if (owner != null)
                owner.list.Remove(this);
            owner = null;
        }

        /// <summary>
        /// Splits "Name &lt;address&gt;" or a bare address (the name is then the address).
        /// Returns false when the text holds no address.
        /// </summary>
        internal static bool Split(string text, out string name, out string address)
        {
            text = text.Trim();
            int lt = text.IndexOf('<');
            if (lt >= 0 && text.EndsWith(">"))
            {
                address = text.Substring(lt + 1, text.Length - lt - 2).Trim();
                name = text.Substring(0, lt).Trim();
                if (name == "")
                    name = address;
                return true;
            }
            name = address = text;
            return text.Contains("@");
        }
    }

    public class AddressEntry
    {
        internal AddressEntry(string name, string address, string id, OlDisplayType type)
        {
            Name = name;
            Address = address;
            ID = id;
            DisplayType = type;
            if (type == OlDisplayType.olPrivateDistList)
                Members = new AddressEntries();
        }

        public string Name { get; }
        public string Address { get; }
        public string ID { get; }
        public OlDisplayType DisplayType { get; }
        /// <summary>The members of a distribution list; null for a user.</summary>
        public AddressEntries Members { get; }
    }

    public class AddressEntries : IEnumerable
    {
        internal readonly List<AddressEntry> list = new List<AddressEntry>();

        public int Count { get { return list.Count; } }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
    }

    public class Attachments : IEnumerable
    {
        internal readonly List<Attachment> list = new List<Attachment>();

        public int Count { get { return list.Count; } }

        /// <summary>
        /// Reads the file's bytes. Position n (1 = first) inserts at that place; 0 or none
        /// appends. DisplayName defaults to the file name.
        /// </summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            string path = LocalPath((string)Source);
            string fileName = Path.GetFileName(path);
            Attachment attachment = new Attachment(this, File.ReadAllBytes(path), fileName, DisplayName as string ?? fileName);
            int pos = Position is int p && p >= 1 && p <= list.Count ? p - 1 : list.Count;
            list.Insert(pos, attachment);
            return attachment;
        }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }

        /// <summary>
        /// The add-in joins paths with '\'; elsewhere than Windows that becomes '/'.
        /// </summary>
        internal static string LocalPath(string path)
        {
            return Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', '/');
        }
    }

    public interface _Attachment
    {
        void Delete();
    }

    public class Attachment : _Attachment
    {
        readonly Attachments owner;
        readonly byte[] data;

        internal Attachment(Attachments owner, byte[] data, string fileName, string displayName)
        {
            this.owner = owner;
            this.data = data;
            FileName = fileName;
            DisplayName = displayName;
        }

        public string FileName { get; }
        public string DisplayName { get; }
        public int Size { get { return data.Length; } }
        /// <summary>The attachment's place in the mail, 1 for the first.</summary>
        public int Index { get { return owner.list.IndexOf(this) + 1; } }

        public void SaveAsFile(string Path) { File.WriteAllBytes(Attachments.LocalPath(Path), data); }

        public void Delete() { owner.list.Remove(this); }
    }
}
