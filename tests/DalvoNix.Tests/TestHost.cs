using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Win32;
using Xunit;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvoNix.Tests
{
    /// <summary>
    /// The gateway stand-in, run once in this process on a free port; the add-in is pointed at it
    /// through the "Server" registry value, as the connection-settings dialog would.
    /// </summary>
    static class Gateway
    {
        public static readonly string Log = Path.GetTempFileName();
        public static readonly string Server;

        static Gateway()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server = "127.0.0.1:" + port;
            MethodInfo main = Assembly.Load("GatewayServer").GetType("GatewayServer.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string accounts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            string[] args = { port.ToString(), accounts, Log };
            new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            for (int i = 0; i < 50; i++)
            {
                HttpWebRequest probe = (HttpWebRequest)WebRequest.Create("http://" + Server + "/login");
                probe.Timeout = 2000;
                probe.KeepAlive = false;
                try { probe.GetResponse().Close(); break; }
                catch (WebException) { Thread.Sleep(100); }
            }
        }

        /// <summary>The gateway's log blocks written since the given length.</summary>
        public static string LogSince(long length)
        {
            return Files.ReadFrom(Log, length);
        }

        public static long LogLength { get { return new FileInfo(Log).Length; } }
    }

    /// <summary>
    /// The add-in's log and ini files, as a user or an administrator would read and edit them.
    /// </summary>
    static class Files
    {
        public static readonly string AddInLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telemessage", "DalvoNix.log");

        public static long LogLength { get { return File.Exists(AddInLog) ? new FileInfo(AddInLog).Length : 0; } }

        public static string LogSince(long length)
        {
            return ReadFrom(AddInLog, length);
        }

        /// <summary>A log's text from a byte position on, read while it may be written.</summary>
        public static string ReadFrom(string path, long length)
        {
            using (FileStream log = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(length, SeekOrigin.Begin);
                return new StreamReader(log).ReadToEnd();
            }
        }

        /// <summary>Puts key=value first in the section of the Outlook (or another) ini until disposed.</summary>
        public static IDisposable Ini(string section, string key, string value, string file = "DalvoNixOutlook.ini")
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            string original = File.ReadAllText(path);
            File.WriteAllText(path, original.Replace("[" + section + "]", "[" + section + "]\n" + key + "=" + value));
            return new Restore(() => File.WriteAllText(path, original));
        }

        class Restore : IDisposable
        {
            readonly Action action;
            public Restore(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }

    /// <summary>
    /// Outlook's stand-in with the add-in connected the way the host program connects it, and a
    /// user who answers the dialogs it shows.
    /// </summary>
    class Host : IDisposable
    {
        public const string Key = @"Software\TeleMessage\Current";
        public readonly Outlook.ApplicationClass App;
        public readonly Connect AddIn;
        public readonly List<string> Shown = new List<string>();
        readonly Queue<Func<Form, bool>> answers = new Queue<Func<Form, bool>>();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        /// <summary>Stored login user/password (null: none), the rest of the registry cleared
        /// (kept when restarting: what the last Outlook session stored stays).</summary>
        public Host(string user = "demo", string password = "secret", string version = "16.0.0.0", Action<RegistryKey> registry = null, bool restart = false)
        {
            if (!restart)
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\TeleMessage", false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("Server", Gateway.Server);
                key.SetValue("CheckBoxDlg_charge_alert", 0);
                if (user != null) key.SetValue("UserName", user);
                if (password != null) key.SetValue("Password", password);
                registry?.Invoke(key);
            }
            timer.Tick += (s, e) => Answer();
            timer.Start();
            App = new Outlook.ApplicationClass(version);
            App.OpenExplorer();
            AddIn = new Connect();
            Array custom = new object[0];
            AddIn.OnConnection(App, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            AddIn.OnStartupComplete(ref custom);
        }

        /// <summary>The next dialogs are answered in this order: each answer gets the open form and
        /// returns true once it has dealt with it.</summary>
        public Host Then(Func<Form, bool> answer)
        {
            answers.Enqueue(answer);
            return this;
        }

        /// <summary>Presses the button with this text in the next dialog (a message box too).</summary>
        public Host Press(string button)
        {
            return Then(f => Click(f, button));
        }

        public static bool Click(Form f, string button)
        {
            Button b = All(f).OfType<Button>().FirstOrDefault(c => c.Text.Replace("&", "") == button);
            if (b == null) return false;
            b.PerformClick();
            return true;
        }

        /// <summary>Types into the dialog's named fields, then presses OK.</summary>
        public Host Login(string user, string password)
        {
            return Then(f =>
            {
                if (f.Text != "Login") return false;
                All(f).OfType<TextBox>().First(t => t.Name == "UserName").Text = user;
                All(f).OfType<TextBox>().First(t => t.Name == "Password").Text = password;
                return Click(f, "OK");
            });
        }

        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control grand in All(child)) yield return grand;
            }
        }

        void Answer()
        {
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x.Modal);
            if (f == null || f.Tag as string == "seen") return;
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string shown = f.Text + (text != null ? ": " + text.GetValue(f) : "");
            f.Tag = "seen";
            if (answers.Count > 0 && answers.Peek()(f))
            {
                answers.Dequeue();
                Shown.Add(shown);
            }
            else
            {
                Shown.Add(shown + " (unexpected)");
                f.Close();
            }
        }

        /// <summary>The explorer's control whose tag starts with this id.</summary>
        public Office.CommandBarControl Control(string id)
        {
            foreach (Office.CommandBar bar in App.ActiveExplorer().CommandBars)
            {
                Office.CommandBarControl c = Find(bar, id + "_Id=");
                if (c != null) return c;
            }
            return null;
        }

        static Office.CommandBarControl Find(Office.CommandBar bar, string prefix)
        {
            foreach (Office.CommandBarControl c in bar.Controls)
            {
                if (c.Tag != null && c.Tag.StartsWith(prefix)) return c;
                Office.CommandBarPopup popup = c as Office.CommandBarPopup;
                Office.CommandBarControl inner = popup == null ? null : Find(popup.CommandBar, prefix);
                if (inner != null) return inner;
            }
            return null;
        }

        public void Click(string id)
        {
            Control(id).Execute();
        }

        public static int RegInt(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
                return Convert.ToInt32(key.GetValue(name, -1));
        }

        public void Dispose()
        {
            Array custom = new object[0];
            try
            {
                while (App.ActiveInspector() != null)
                    ((Outlook.InspectorClass)App.ActiveInspector()).Close(Outlook.OlInspectorClose.olDiscard);
                App.ActiveExplorer().Close();
                AddIn.OnBeginShutdown(ref custom);
                AddIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            }
            finally
            {
                timer.Dispose();
            }
        }
    }
}
