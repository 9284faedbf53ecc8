// Stand-in for the host's Outlook library (Microsoft.Office.Interop.Outlook): the application,
// its session with one in-memory store, folders, explorers and inspectors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1 }

    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9, olFolderDrafts = 16 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void ApplicationEvents_11_ReminderEventHandler(object Item);
    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_DeactivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void ExplorerEvents_10_CloseEventHandler();

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        event ApplicationEvents_11_ReminderEventHandler Reminder;
    }

    public interface Application : ApplicationEvents_11_Event
    {
        string Version { get; }
        NameSpace Session { get; }
        Explorers Explorers { get; }
        Inspectors Inspectors { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        object CreateItem(OlItemType ItemType);
    }

    /// <summary>
    /// The running host. Public methods after the Application members are what the host program
    /// does itself: open a window, deliver mail, fire reminders.
    /// </summary>
    public class ApplicationClass : Application
    {
        public ApplicationClass(string version)
        {
            Version = version;
            Session = new NameSpace(this);
        }

        public string Version { get; }
        public NameSpace Session { get; }
        public Explorers Explorers { get; } = new Explorers();
        public Inspectors Inspectors { get; } = new Inspectors();

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        public event ApplicationEvents_11_ReminderEventHandler Reminder;

        public Explorer ActiveExplorer()
        {
            return Explorers.list.Count == 0 ? null : Explorers.list[Explorers.list.Count - 1];
        }

        public Inspector ActiveInspector() { return Inspectors.active; }

        /// <summary>
        /// Any item type other than olAppointmentItem gives a mail item in this stub, whereas
        /// Outlook creates an item of the type asked for.
        /// </summary>
        public object CreateItem(OlItemType ItemType)
        {
            if (ItemType == OlItemType.olAppointmentItem)
                return new AppointmentItemClass(this);
            return new MailItemClass(this);
        }

        /// <summary>
        /// Returns true when a handler cancelled the send.
        /// </summary>
        internal bool RaiseItemSend(object item)
        {
            bool cancel = false;
            if (ItemSend != null)
                ItemSend(item, ref cancel);
            return cancel;
        }

        /// <summary>
        /// Opens a main window on the Inbox and raises Explorers.NewExplorer.
        /// </summary>
        public Explorer OpenExplorer()
        {
            Explorer explorer = new Explorer(this, Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Name + " - Microsoft Outlook");
            Explorers.Open(explorer);
            return explorer;
        }

        /// <summary>
        /// Finds a folder by "Inbox\Sub" (below the store root) or by its full FolderPath;
        /// throws when a part is missing.
        /// </summary>
        public MAPIFolder FindFolder(string path)
        {
            MAPIFolder folder = Session.root;
            if (path.StartsWith(folder.FolderPath + "\\"))
                path = path.Substring(folder.FolderPath.Length + 1);
            foreach (string name in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                folder = folder.Folders[name];
            return folder;
        }

        /// <summary>
        /// A received mail arrives in a folder: the folder's ItemAdd fires, and for the Inbox
        /// also NewMailEx with the new entry id. from is "Name &lt;address&gt;" or an address.
        /// </summary>
        public MailItem DeliverMail(string folderPath, string from, string subject, string body)
        {
            MAPIFolder folder = FindFolder(folderPath);
            MailItemClass mail = new MailItemClass(this) { Subject = subject, Body = body, Sent = true };
            string name, address;
            Recipient.Split(from, out name, out address);
            mail.SenderName = name;
            mail.SenderEmailAddress = address;
            folder.AddItem(mail);
            if (folder == Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox) && NewMailEx != null)
                NewMailEx(mail.EntryID);
            return mail;
        }

        /// <summary>
        /// Saves an appointment in the Calendar and raises Reminder for it.
        /// </summary>
        public AppointmentItem FireReminder(string subject, DateTime start)
        {
            AppointmentItemClass appointment = (AppointmentItemClass)CreateItem(OlItemType.olAppointmentItem);
            appointment.Subject = subject;
            appointment.Start = start;
            appointment.Save();
            if (Reminder != null)
                Reminder(appointment);
            return appointment;
        }
    }

    /// <summary>
    /// The session: one store, "Personal Folders", and the address book the host fills.
    /// </summary>
    public class NameSpace
    {
        internal readonly MAPIFolder root;
        readonly Dictionary<OlDefaultFolders, MAPIFolder> defaults = new Dictionary<OlDefaultFolders, MAPIFolder>();
        internal readonly List<AddressEntry> addressBook = new List<AddressEntry>();
        readonly Dictionary<string, AddressEntry> entries = new Dictionary<string, AddressEntry>();

        internal NameSpace(ApplicationClass app)
        {
            Store store = new Store("Personal Folders");
            root = new MAPIFolder(this, store, store.DisplayName, "\\\\" + store.DisplayName);
            defaults[OlDefaultFolders.olFolderInbox] = root.Folders.Add("Inbox");
            defaults[OlDefaultFolders.olFolderSentMail] = root.Folders.Add("Sent Items");
            defaults[OlDefaultFolders.olFolderDeletedItems] = root.Folders.Add("Deleted Items");
            defaults[OlDefaultFolders.olFolderDrafts] = root.Folders.Add("Drafts");
            defaults[OlDefaultFolders.olFolderCalendar] = root.Folders.Add("Calendar");
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return defaults[FolderType]; }

        /// <summary>
        /// Looks through every folder of the store; throws when no item has this id.
        /// </summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            // EntryIDStore is ignored in this stub, so every lookup searches the one store;
            // Outlook uses that argument to choose the store that holds the item.
            object item = Find(root, EntryIDItem);
            if (item == null)
                throw new COMException("The message could not be found: " + EntryIDItem);
            return item;
        }

        static object Find(MAPIFolder folder, string entryId)
        {
            foreach (OutlookItem item in folder.Items.list)
                if (item.EntryID == entryId)
                    return item;
            foreach (MAPIFolder sub in folder.Folders.list)
            {
                object found = Find(sub, entryId);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// A new resolved recipient, not on any mail, for an address entry.
        /// </summary>
        public Recipient GetRecipientFromID(string EntryID)
        {
            AddressEntry entry;
            if (!entries.TryGetValue(EntryID, out entry))
                throw new COMException("Unknown address entry: " + EntryID);
            return new Recipient(this, null, entry, entry.Name);
        }

        internal AddressEntry NewEntry(string name, string address, OlDisplayType type)
        {
            AddressEntry entry = new AddressEntry(name, address, "AE" + (entries.Count + 1).ToString("X8"), type);
            entries[entry.ID] = entry;
            return entry;
        }

        /// <summary>
        /// Host side: adds a private distribution list; each member is "Name &lt;address&gt;"
        /// or an address.
        /// </summary>
        public AddressEntry AddDistList(string name, IEnumerable<string> members)
        {
            AddressEntry list = NewEntry(name, "", OlDisplayType.olPrivateDistList);
            foreach (string member in members)
            {
                string memberName, address;
                Recipient.Split(member, out memberName, out address);
                list.Members.list.Add(NewEntry(memberName, address, OlDisplayType.olUser));
            }
            addressBook.Add(list);
            return list;
        }
    }

    public class Store
    {
        internal Store(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; }
    }

    public class MAPIFolder
    {
        static int lastEntryId;

        internal MAPIFolder(object parent, Store store, string name, string path)
        {
            Parent = parent;
            Store = store;
            Name = name;
            FolderPath = path;
            Folders = new Folders(this);
        }

        public string Name { get; }
        /// <summary>The parent folder; for the store's root, the NameSpace.</summary>
        public object Parent { get; }
        public Store Store { get; }
        public string FolderPath { get; }
        public Folders Folders { get; }
        public Items Items { get; } = new Items();
        public bool WebViewOn { get; set; }
        public string WebViewURL { get; set; }

        /// <summary>
        /// Files an item here (it gets an EntryID the first time) and raises ItemAdd.
        /// </summary>
        internal void AddItem(OutlookItem item)
        {
            item.folder = this;
            if (item.EntryID == null)
                item.EntryID = (++lastEntryId).ToString("X16");
            Items.list.Add(item);
            Items.RaiseItemAdd(item);
        }
    }

    public class Folders : IEnumerable
    {
        readonly MAPIFolder owner;
        internal readonly List<MAPIFolder> list = new List<MAPIFolder>();

        internal Folders(MAPIFolder owner) { this.owner = owner; }

        /// <summary>
        /// The sub-folder of this name; throws when there is none.
        /// </summary>
        public MAPIFolder this[object Index]
        {
            get
            {
                // Only a folder name is matched here: a number, which Outlook accepts as a 1-based
                // position, compares as null against every name, so it finds nothing and throws.
                MAPIFolder folder = list.Find(f => string.Equals(f.Name, Index as string, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                    throw new COMException("The attempted operation failed. An object could not be found: " + Index);
                return folder;
            }
        }

        public MAPIFolder Add(string Name, object Type = null)
        {
            // The Type argument is ignored in this stub, so no folder kind is recorded; Outlook
            // uses it to set which kind of items the new folder holds.
            if (list.Exists(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("Cannot create the folder \"" + Name + "\": it already exists.");
            MAPIFolder folder = new MAPIFolder(owner, owner.Store, Name, owner.FolderPath + "\\" + Name);
            list.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
    }

    public class Items : IEnumerable
    {
        internal readonly List<OutlookItem> list = new List<OutlookItem>();

        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public int Count { get { return list.Count; } }

        public object GetLast() { return list.Count == 0 ? null : list[list.Count - 1]; }

        internal void RaiseItemAdd(object item)
        {
            if (ItemAdd != null)
                ItemAdd(item);
        }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
    }

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_CloseEventHandler Close;
    }

    /// <summary>
    /// A main window. Close() closes it and raises ExplorerEvents_10_Event.Close.
    /// </summary>
    public class Explorer : ExplorerEvents_10_Event
    {
        readonly ApplicationClass app;
        ExplorerEvents_10_CloseEventHandler closed;

        internal Explorer(ApplicationClass app, string caption)
        {
            this.app = app;
            Caption = caption;
        }

        public string Caption { get; }
        public CommandBars CommandBars { get; } = new CommandBars();

        event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close
        {
            add { closed += value; }
            remove { closed -= value; }
        }

        public void Close()
        {
            if (app.Explorers.list.Remove(this) && closed != null)
                closed();
        }
    }

    public class Explorers
    {
        internal readonly List<Explorer> list = new List<Explorer>();

        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        internal void Open(Explorer explorer)
        {
            list.Add(explorer);
            if (NewExplorer != null)
                NewExplorer(explorer);
        }
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_ActivateEventHandler Activate;
        event InspectorEvents_10_DeactivateEventHandler Deactivate;
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public interface Inspector : InspectorEvents_10_Event
    {
        object CurrentItem { get; }
        string Caption { get; }
    }

    /// <summary>
    /// The window of one item; created once per item (MailItem.GetInspector).
    /// </summary>
    public class InspectorClass : Inspector
    {
        readonly ApplicationClass app;
        readonly OutlookItem item;
        InspectorEvents_10_ActivateEventHandler activated;
        InspectorEvents_10_DeactivateEventHandler deactivated;
        InspectorEvents_10_CloseEventHandler closed;
        internal bool open;

        internal InspectorClass(ApplicationClass app, OutlookItem item)
        {
            this.app = app;
            this.item = item;
        }

        public object CurrentItem { get { return item; } }
        public string Caption { get { return (string.IsNullOrEmpty(item.Subject) ? "Untitled" : item.Subject) + " - Message"; } }
        public CommandBars CommandBars { get; } = new CommandBars();

        event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add { activated += value; } remove { activated -= value; } }
        event InspectorEvents_10_DeactivateEventHandler InspectorEvents_10_Event.Deactivate { add { deactivated += value; } remove { deactivated -= value; } }
        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add { closed += value; } remove { closed -= value; } }

        /// <summary>
        /// Opens the window (Inspectors.NewInspector) if it is not open, then activates it.
        /// </summary>
        internal void Display()
        {
            if (!open)
            {
                open = true;
                app.Inspectors.Open(this);
            }
            Activate();
        }

        /// <summary>
        /// Brings the window to the front: the previously active inspector gets Deactivate,
        /// this one Activate.
        /// </summary>
        public void Activate()
        {
            InspectorClass previous = app.Inspectors.active;
            if (previous == this)
                return;
            app.Inspectors.active = this;
            if (previous != null && previous.deactivated != null)
                previous.deactivated();
            if (activated != null)
                activated();
        }

        /// <summary>
        /// Closes the window (saving the item first for olSave) and raises Close.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
            if (!open)
                return;
            if (SaveMode == OlInspectorClose.olSave)
                item.Save();
            open = false;
            app.Inspectors.Close(this);
            if (closed != null)
                closed();
        }
    }

    public class Inspectors
    {
        readonly List<InspectorClass> list = new List<InspectorClass>();
        internal InspectorClass active;

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        internal void Open(InspectorClass inspector)
        {
            list.Add(inspector);
            if (NewInspector != null)
                NewInspector(inspector);
        }

        internal void Close(InspectorClass inspector)
        {
            list.Remove(inspector);
            if (active == inspector)
                active = list.Count == 0 ? null : list[list.Count - 1];
        }
    }
}
