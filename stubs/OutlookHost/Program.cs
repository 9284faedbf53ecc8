// Stand-in for the Outlook program: loads the DalvoNix add-in, opens a small main window and runs
// the commands typed on standard input against the in-memory host (see COMMANDS.md).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Outlook = Microsoft.Office.Interop.Outlook;

// Application.ProductVersion, which the add-in reads as the host's version, comes from these and
// is fixed at build time; --version only changes Outlook's Application.Version.
[assembly: AssemblyTitle("OutlookHost")]
[assembly: AssemblyVersion("16.0.0.0")]
[assembly: AssemblyFileVersion("16.0.0.0")]
[assembly: AssemblyInformationalVersion("16.0.0.0")]

namespace OutlookHost
{
    static partial class Program
    {
        static Outlook.ApplicationClass app;
        static Outlook.Explorer explorer;
        static object addin;
        static Form mainForm;
        static bool shutDown;

        [STAThread]
        static void Main(string[] args)
        {
            string version = "16.0.0.0";
            string addinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvoNix.dll");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--version")
                    version = args[i + 1];
                else if (args[i] == "--addin")
                    addinPath = Path.GetFullPath(args[i + 1]);
            }
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (s, e) => Say("add-in exception: " + Message(e.Exception));
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Say("add-in exception: " + e.ExceptionObject);
            // The add-in's own references are looked up beside it.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string path = Path.Combine(Path.GetDirectoryName(addinPath), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };

            app = new Outlook.ApplicationClass(version);
            // Like Outlook, the compose ribbon is asked for when the first compose window opens;
            // this handler runs before the add-in's.
            app.Inspectors.NewInspector += inspector =>
            {
                if (addin != null && HasRibbon && ribbonXml == null)
                    Try("loading the ribbon", () => LoadRibbon());
            };
            explorer = app.OpenExplorer();

            mainForm = new Form { Text = explorer.Caption, Width = 480, Height = 160 };
            mainForm.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Stand-in Outlook " + version + "\nAdd-in: " + addinPath + "\nType commands on standard input (see COMMANDS.md)."
            });
            mainForm.Shown += (s, e) =>
            {
                Execute("start", () => Connect(addinPath));
                new Thread(ReadCommands) { IsBackground = true }.Start();
            };
            mainForm.FormClosing += (s, e) => ShutDown();
            System.Windows.Forms.Application.Run(mainForm);
            Console.Out.Flush();
            // Threads the add-in left running do not keep the host alive.
            Environment.Exit(0);
        }

        static bool HasRibbon { get { return int.Parse(app.Version.Split('.')[0]) >= 12; } }

        /// <summary>
        /// Creates the class whose ProgId is "DalvoNix.Connect" and connects it as Outlook does
        /// at start-up.
        /// </summary>
        static void Connect(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type type = assembly.GetExportedTypes().FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                .Cast<ProgIdAttribute>().Any(a => a.Value == "DalvoNix.Connect"));
            if (type == null)
                throw new InvalidOperationException("no class with ProgId \"DalvoNix.Connect\" in " + path);
            addin = Activator.CreateInstance(type);
            IDTExtensibility2 extensibility = (IDTExtensibility2)addin;
            Array custom = new object[0];
            extensibility.OnConnection(app, ext_ConnectMode.ext_cm_Startup, "DalvoNix.Connect", ref custom);
            extensibility.OnStartupComplete(ref custom);
            Say("connected " + type.FullName + " to Outlook " + app.Version + ", window \"" + explorer.Caption + "\"");
        }

        /// <summary>
        /// Closing the main window: the explorer closes, then the add-in is told the host shuts
        /// down. A failing step is printed and the next one still runs.
        /// </summary>
        static void ShutDown()
        {
            if (shutDown)
                return;
            shutDown = true;
            Try("closing the explorer", explorer.Close);
            IDTExtensibility2 extensibility = addin as IDTExtensibility2;
            if (extensibility == null)
                return;
            Array custom = new object[0];
            Try("OnBeginShutdown", () => extensibility.OnBeginShutdown(ref custom));
            Try("OnDisconnection", () => extensibility.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom));
            addin = null;
        }

        /// <summary>
        /// Standard input, line by line, each run on the UI thread. BeginInvoke does not wait, so
        /// while a command shows a modal dialog the next commands run inside that dialog's loop.
        /// End of input quits.
        /// </summary>
        static void ReadCommands()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string command = line.Trim();
                    if (command != "" && !command.StartsWith("#"))
                        mainForm.BeginInvoke(new Action(() => Execute(command, () => Run(command))));
                }
                mainForm.BeginInvoke(new Action(() => Execute("quit", () => Run("quit"))));
            }
            catch (InvalidOperationException)
            {
                // The main window is already gone.
            }
        }

        /// <summary>
        /// Echoes the command, runs it and ends with "ok" or "error: ...".
        /// </summary>
        static void Execute(string command, Action action)
        {
            Say("> " + command);
            try
            {
                action();
                Say("ok");
            }
            catch (Exception ex)
            {
                Say("error: " + Message(ex));
            }
        }

        static void Try(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Say("add-in exception in " + what + ": " + Message(ex));
            }
        }

        static string Message(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex.GetType().Name + ": " + ex.Message;
        }

        static void Say(string text)
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
    }
}
