// Stand-in for the host's Office core library (Microsoft.Office.Core): command bars kept in memory,
// and the ribbon interfaces with two small host-side implementations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoBarPosition { msoBarTop = 1 }

    public enum MsoControlType { msoControlButton = 1, msoControlEdit = 2, msoControlDropdown = 3, msoControlComboBox = 4, msoControlPopup = 10 }

    public enum MsoButtonStyle { msoButtonCaption = 2, msoButtonIconAndCaption = 3 }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public delegate void _CommandBarComboBoxEvents_ChangeEventHandler(CommandBarComboBox Ctrl);

    /// <summary>
    /// The bars of one window. It starts with the "Menu Bar" holding the standard popups.
    /// </summary>
    public class CommandBars : IEnumerable
    {
        internal readonly List<CommandBar> bars = new List<CommandBar>();

        internal CommandBars()
        {
            ActiveMenuBar = Add("Menu Bar", MsoBarPosition.msoBarTop, true, false);
            ActiveMenuBar.Visible = true;
            foreach (string name in new[] { "&File", "&Edit", "&View", "&Tools", "&Help" })
                ActiveMenuBar.Controls.Add(MsoControlType.msoControlPopup, 1, null, null, false).Caption = name;
        }

        public CommandBar ActiveMenuBar { get; }

        /// <summary>
        /// A new bar is hidden until made visible; a bar name can be used only once.
        /// </summary>
        public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
        {
            string name = Name as string ?? "Custom " + (bars.Count + 1);
            if (bars.Exists(b => b.Name == name))
                throw new ArgumentException("A command bar named \"" + name + "\" already exists.");
            CommandBar bar = new CommandBar(this) { Name = name, Position = Position is MsoBarPosition p ? p : MsoBarPosition.msoBarTop };
            bars.Add(bar);
            return bar;
        }

        /// <summary>
        /// Searches every bar, popups included, for the first control with this Tag.
        /// </summary>
        public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible)
        {
            foreach (CommandBar bar in bars)
            {
                CommandBarControl found = bar.FindControl(Type, Id, Tag, Visible, true);
                if (found != null)
                    return found;
            }
            return null;
        }

        public IEnumerator GetEnumerator() { return bars.ToArray().GetEnumerator(); }
    }

    public class CommandBar
    {
        readonly CommandBars owner;

        internal CommandBar(CommandBars owner)
        {
            this.owner = owner;
            Controls = new CommandBarControls(this);
        }

        public string Name { get; set; }
        public bool Visible { get; set; }
        public MsoBarPosition Position { get; set; }
        public int RowIndex { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public CommandBarControls Controls { get; }

        public void Delete()
        {
            if (owner != null)
                owner.bars.Remove(this);
        }

        /// <summary>
        /// Returns the first control whose Tag equals Tag, looking into popups when Recursive is
        /// true; null when none matches.
        /// </summary>
        public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive)
        {
            string tag = Tag as string;
            if (tag == null)
                return null;
            foreach (CommandBarControl c in Controls.list)
            {
                if (c.Tag == tag)
                    return c;
                CommandBarPopup popup = c as CommandBarPopup;
                if (popup != null && Recursive is bool deep && deep)
                {
                    CommandBarControl found = popup.CommandBar.FindControl(Type, Id, Tag, Visible, Recursive);
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
    }

    public class CommandBarControls : IEnumerable
    {
        readonly CommandBar bar;
        internal readonly List<CommandBarControl> list = new List<CommandBarControl>();

        internal CommandBarControls(CommandBar bar) { this.bar = bar; }

        public int Count { get { return list.Count; } }

        /// <summary>
        /// Creates the control class matching Type. Before is the 1-based position to insert
        /// at; anything else appends.
        /// </summary>
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            MsoControlType type = Type is MsoControlType t ? t : MsoControlType.msoControlButton;
            CommandBarControl c;
            if (type == MsoControlType.msoControlButton)
                c = new CommandBarButton();
            else if (type == MsoControlType.msoControlPopup)
                c = new CommandBarPopup();
            else
                c = new CommandBarComboBox();
            c.Type = type;
            c.Parent = bar;
            c.Parameter = Parameter as string;
            int pos = Before is int b && b >= 1 && b <= list.Count ? b - 1 : list.Count;
            list.Insert(pos, c);
            return c;
        }

        public IEnumerator GetEnumerator() { return list.ToArray().GetEnumerator(); }
    }

    public class CommandBarControl
    {
        public MsoControlType Type { get; internal set; }
        public CommandBar Parent { get; internal set; }
        public string Parameter { get; set; }
        public string Caption { get; set; }
        public string TooltipText { get; set; }
        public string Tag { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool BeginGroup { get; set; }

        public void Delete(object Temporary)
        {
            Parent.Controls.list.Remove(this);
        }

        /// <summary>
        /// What a user's click does: a button raises Click, a combo box raises Change.
        /// </summary>
        public virtual void Execute() { }
    }

    public class CommandBarButton : CommandBarControl
    {
        public MsoButtonStyle Style { get; set; }
        public int FaceId { get; set; }
        public stdole.IPictureDisp Picture { get; set; }
        public stdole.IPictureDisp Mask { get; set; }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        /// <summary>
        /// The pasted face is not kept: the add-in never reads it back.
        /// </summary>
        public void PasteFace() { }

        public override void Execute()
        {
            bool cancelDefault = false;
            if (Click != null)
                Click(this, ref cancelDefault);
        }
    }

    /// <summary>
    /// Combo box, drop-down and edit box. ListIndex and AddItem's Index are 1-based; ListIndex 0
    /// means the text matches no item.
    /// </summary>
    public class CommandBarComboBox : CommandBarControl
    {
        readonly List<string> items = new List<string>();
        string text = "";

        public event _CommandBarComboBoxEvents_ChangeEventHandler Change;

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }

        public int ListIndex
        {
            get { return items.IndexOf(text) + 1; }
            set { if (value >= 1 && value <= items.Count) text = items[value - 1]; }
        }

        public int ListCount { get { return items.Count; } }

        public string get_List(int Index) { return items[Index - 1]; }

        public void AddItem(string Text, object Index = null)
        {
            int pos = Index is int i && i >= 1 && i <= items.Count ? i - 1 : items.Count;
            items.Insert(pos, Text);
        }

        public override void Execute()
        {
            if (Change != null)
                Change(this);
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBar CommandBar { get; } = new CommandBar(null);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// Host side: the ribbon handed to the add-in's onLoad. It records what the add-in asks to
    /// refresh ("*" for the whole ribbon); the add-in may call it from any thread.
    /// </summary>
    public class HostRibbonUI : IRibbonUI
    {
        readonly List<string> calls = new List<string>();

        public void Invalidate() { lock (calls) calls.Add("*"); }

        public void InvalidateControl(string ControlID) { lock (calls) calls.Add(ControlID); }

        /// <summary>
        /// Returns the recorded calls and starts a new record.
        /// </summary>
        public string[] TakeCalls()
        {
            lock (calls)
            {
                string[] taken = calls.ToArray();
                calls.Clear();
                return taken;
            }
        }
    }

    /// <summary>
    /// Host side: the control passed to the add-in's ribbon callbacks.
    /// </summary>
    public class HostRibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
        public string Tag { get; set; }
    }
}
