// Stand-in for the Outlook program: loads the DalvoNix add-in, opens a small main window and runs
// the commands typed on standard input against the in-memory host (see the README).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Outlook = Microsoft.Office.Interop.Outlook;

// Application.ProductVersion, which the add-in reads as the host's version, comes from the
// informational version and is fixed at build time; --version only changes Outlook's
// Application.Version.
[assembly: AssemblyVersion("16.0.0.0")]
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
        static readonly Thread mainThread = Thread.CurrentThread;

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
            // An exception ending an add-in thread is printed; that thread then waits for the quit,
            // so the runtime does not end the host.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Say("add-in exception: " + Message((Exception)e.ExceptionObject));
                Exit();
            };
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
                Text = "Outlook " + version + " stand-in, add-in " + addinPath + ": commands on standard input"
            });
            mainForm.Shown += (s, e) =>
            {
                Execute("start", () => Connect(addinPath));
                new Thread(ReadCommands) { IsBackground = true }.Start();
            };
            mainForm.FormClosing += (s, e) => ShutDown();
            System.Windows.Forms.Application.Idle += (s, e) =>
            {
                if (started == Volatile.Read(ref posted))
                    ready.Set();
            };
            // Under Mono an exception from an add-in timer leaves the message loop: print it and
            // go on.
            while (!mainForm.IsDisposed)
            {
                try
                {
                    System.Windows.Forms.Application.Run(mainForm);
                }
                catch (Exception ex)
                {
                    Say("add-in exception: " + Message(ex));
                }
            }
            Exit();
        }

        static readonly ManualResetEvent quitting = new ManualResetEvent(false);

        // Ends the process (threads the add-in left running do not keep it alive). Called by the
        // UI thread at quit, and by add-in threads stopped by an exception, which wait for that.
        static void Exit()
        {
            if (Thread.CurrentThread != mainThread)
                quitting.WaitOne();
            quitting.Set();
            Console.Out.Flush();
            Environment.Exit(0);
        }

        static bool HasRibbon { get { return int.Parse(app.Version.Split('.')[0]) >= 12; } }

        // Creates the class whose ProgId is "DalvoNix.Connect" and connects it as Outlook does
        // at start-up.
        static void Connect(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type type = assembly.GetExportedTypes().FirstOrDefault(t => Marshal.GenerateProgIdForType(t) == "DalvoNix.Connect");
            if (type == null)
                throw new InvalidOperationException("no class with ProgId \"DalvoNix.Connect\" in " + path);
            addin = Activator.CreateInstance(type);
            IDTExtensibility2 extensibility = (IDTExtensibility2)addin;
            Array custom = new object[0];
            extensibility.OnConnection(app, ext_ConnectMode.ext_cm_Startup, "DalvoNix.Connect", ref custom);
            extensibility.OnStartupComplete(ref custom);
            Say("connected " + type.FullName + " to Outlook " + app.Version);
        }

        // Closing the main window: the explorer closes, then the add-in is told the host shuts
        // down. A failing step is printed and the next one still runs.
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

        static int posted, started;
        static readonly ManualResetEvent ready = new ManualResetEvent(false);

        // Standard input, line by line, each run on the UI thread. The next line is sent once the
        // UI is idle after the last one started: it has ended, or it waits in a modal dialog
        // (the next commands then run inside that dialog). End of input quits.
        static void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() != "" && !line.Trim().StartsWith("#"))
                    Post(line.Trim());
            }
            Post("quit");
        }

        static void Post(string command)
        {
            int number = Interlocked.Increment(ref posted);
            ready.Reset();
            // A dialog is answered on its own thread: the add-in's MMS composer and recorder have
            // one, and the add-in's thread waits for them without going idle.
            Control target = mainForm;
            if (new[] { "dialog", "type", "check", "push" }.Contains(command.Split(' ')[0].ToLowerInvariant()))
                target = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f != mainForm) ?? mainForm;
            target.BeginInvoke(new Action(() =>
            {
                started = number;
                Execute(command, () => Run(command));
            }));
            ready.WaitOne(3000);
        }

        // Echoes the command, runs it and ends with "ok" or "error: ...".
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
