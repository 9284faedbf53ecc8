/*
 * Drives the main window's forwarding buttons inside a Host harness and checks what reaches the
 * gateway log. Each test first queues answers for the dialogs it expects, such as the login, an
 * alert, the folder chooser or the email prompt. It then clicks a toggle by its tag, delivers mail
 * or fires reminders, and counts the subject lines the gateway logged after an offset noted just
 * before. Host.Shown records the dialogs that appeared, so each test also pins down which prompts
 * its clicks raised. The restart tests dispose one Host and open a second with restart: true, so
 * the toggles must come back from stored state.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using TM.Config;
using Xunit;

namespace DalvoNix.Tests
{
    /// <summary>The main window's forwarding toggles (jobs 10-12): mail and reminders sent to the
    /// account's phone through the gateway, and the forward-MMS address.</summary>
    public class ForwardingTests
    {
        /// <summary>
        /// Control tags clicked below; each click flips the matching toggle, so an even number of
        /// clicks ends where it started.
        /// </summary>
        const string Forward = "TMT.Outlook.Email_Forwarding", Remind = "TMT.Outlook.Calendar_Reminders", Reply = "TMT.Outlook.Copy_to_Email";

        /// <summary>The folder chooser: ticks these folders, then presses the button.</summary>
        static Func<Form, bool> Choose(string button, params string[] folders)
        {
            // Handler for one queued dialog: it acts only on a form holding a CheckedListBox and
            // returns false otherwise.
            return f =>
            {
                CheckedListBox list = Host.All(f).OfType<CheckedListBox>().FirstOrDefault();
                if (list == null)
                    return false;
                // IndexOf gives -1 for a name not in the list, and SetItemChecked(-1) throws, so
                // each folder must be written exactly as the chooser lists it, e.g. @"Inbox\Work".
                foreach (string folder in folders)
                    list.SetItemChecked(list.Items.IndexOf(folder), true);
                return Host.Click(f, button);
            };
        }

        /// <summary>The ShowEmail dialog: types the address, then presses the button.</summary>
        static Func<Form, bool> Email(string address, string button)
        {
            return f =>
            {
                // Only the text box named "Address" is filled; other text boxes on the form keep
                // their contents.
                TextBox box = Host.All(f).OfType<TextBox>().FirstOrDefault(t => t.Name == "Address");
                if (box == null)
                    return false;
                box.Text = address;
                return Host.Click(f, button);
            };
        }

        /// <summary>
        /// Adds two Inbox subfolders, so a test can tick Work and leave Other unticked.
        /// </summary>
        static Host WithFolders(Host host)
        {
            host.App.FindFolder("Inbox").Folders.Add("Work");
            host.App.FindFolder("Inbox").Folders.Add("Other");
            return host;
        }

        static int Count(string log, string subject)
        {
            // Counts whole lines of the form "subject: <text>". Multiline makes ^ and $ match at
            // each line, and \r? allows CRLF endings, so "subject: Work mail\r" counts for "Work
            // mail" but "subject: Work mail 2" does not.
            return Regex.Matches(log, "^subject: " + subject + "\r?$", RegexOptions.Multiline).Count;
        }

        [Fact]
        public void EmailForwardingSendsNewMailOfChosenFoldersAndInbox()
        {
            // The queued answers serve the login, alert and folder chooser that Shown lists at the
            // end; only Inbox\Work is ticked.
            using (Host host = WithFolders(new Host(password: null).Login("demo", "secret").Press("OK").Then(Choose("OK", @"Inbox\Work"))))
            {
                host.Click(Forward);
                // Reading only the log written after this offset keeps earlier tests' traffic out
                // of the counts.
                long log = Gateway.LogLength;
                host.App.DeliverMail(@"Inbox\Work", "Ann <ann@example.com>", "Work mail", "Hello");
                host.App.DeliverMail("Inbox", "ann@example.com", "Inbox mail", "Hi");
                host.App.DeliverMail(@"Inbox\Other", "ann@example.com", "Other mail", "Hey");
                string sent = Gateway.LogSince(log);
                Assert.Equal(1, Count(sent, "Work mail"));
                Assert.Equal(1, Count(sent, "Inbox mail"));
                // Inbox mail is forwarded although Inbox was not ticked, while Other, neither
                // ticked nor Inbox, is not.
                Assert.Equal(0, Count(sent, "Other mail"));
                // Forwarded mail goes to the account's phone as an SMS device.
                Assert.Contains("to: deviceSMS 15550001111", sent);
                Assert.Equal(new[] { "Login", "Alert", "Email Forwarding - choose folders to monitor" }, host.Shown);
            }
        }

        [Theory]
        [InlineData(@"Inbox\Work", "OK", 2)]     // turned on, then off again
        [InlineData(null, "OK", 1)]               // no folder ticked
        [InlineData(@"Inbox\Work", "Cancel", 1)] // chooser cancelled
        public void EmailForwardingOffSendsNothing(string tick, string button, int clicks)
        {
            // Every row ends with forwarding off: either two clicks (on, then off) or one click
            // whose chooser has nothing ticked or is cancelled.
            using (Host host = WithFolders(new Host().Press("OK").Then(Choose(button, tick == null ? new string[0] : new[] { tick }))))
            {
                for (int i = 0; i < clicks; i++)
                    host.Click(Forward);
                long log = Gateway.LogLength;
                host.App.DeliverMail(@"Inbox\Work", "ann@example.com", "Work mail", "Hello");
                host.App.DeliverMail("Inbox", "ann@example.com", "Inbox mail", "Hi");
                Assert.Empty(Gateway.LogSince(log));
                // Each row shows exactly two dialogs, and none whose title the harness ended with
                // "(unexpected)".
                Assert.Equal(2, host.Shown.Count);
                Assert.DoesNotContain(host.Shown, s => s.EndsWith("(unexpected)"));
            }
        }

        [Fact]
        public void CalendarRemindersAreForwardedWhileOn()
        {
            using (Host host = new Host(password: null).Login("demo", "secret").Press("OK"))
            {
                // The offset is taken before the first click, so both reminders fall inside the
                // checked log.
                long log = Gateway.LogLength;
                host.Click(Remind);
                host.App.FireReminder("Dentist", new DateTime(2030, 5, 6, 9, 30, 0));
                // This second click turns reminders off. Dentist, fired while they were on, is
                // sent once; Gym, fired after, must not be sent.
                host.Click(Remind);
                host.App.FireReminder("Gym", new DateTime(2030, 5, 6, 18, 0, 0));
                string sent = Gateway.LogSince(log);
                Assert.Equal(1, Count(sent, "Dentist"));
                Assert.Equal(0, Count(sent, "Gym"));
                Assert.Equal(new[] { "Login", "Alert" }, host.Shown);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TogglesAreKeptAcrossRestart(bool on)
        {
            using (Host host = new Host().Press("OK").Then(Choose("OK", "Inbox", "Deleted Items")).Press("OK"))
            {
                host.Click(Forward);
                host.Click(Remind);
                // With on == false each toggle is clicked twice and ends off; either way the state
                // must outlast disposing this Host.
                if (!on)
                {
                    host.Click(Forward);
                    host.Click(Remind);
                }
            }
            // The restarted host receives no queued answers and must show nothing; forwarding
            // depends only on what the first host stored.
            using (Host host = new Host(restart: true))
            {
                long log = Gateway.LogLength;
                // Deleted Items was ticked in the first host's chooser, so mail arriving there is
                // forwarded only if forwarding came back on.
                host.App.DeliverMail("Deleted Items", "ann@example.com", "Moved mail", "Hello");
                host.App.DeliverMail("Inbox", "ann@example.com", "Inbox mail", "Hi");
                host.App.FireReminder("Dentist", new DateTime(2030, 5, 6, 9, 30, 0));
                string sent = Gateway.LogSince(log);
                Assert.Equal(on ? 1 : 0, Count(sent, "Moved mail"));
                Assert.Equal(on ? 1 : 0, Count(sent, "Inbox mail"));
                Assert.Equal(on ? 1 : 0, Count(sent, "Dentist"));
                Assert.Empty(host.Shown);
            }
        }

        [Fact]
        public void ChooserCancelledStaysOffAfterRestart()
        {
            // The first click turns forwarding on with Deleted Items ticked and the second turns
            // it off. The third opens the second queued chooser, which is cancelled.
            using (Host host = new Host().Press("OK").Then(Choose("OK", "Deleted Items")).Press("OK").Then(Choose("Cancel")))
            {
                host.Click(Forward);
                host.Click(Forward);
                host.Click(Forward);
            }
            using (Host host = new Host(restart: true))
            {
                long log = Gateway.LogLength;
                host.App.DeliverMail("Deleted Items", "ann@example.com", "Moved mail", "Hello");
                // No forwarded mail after restart shows that the cancelled chooser left the stored
                // state off as well.
                Assert.Equal(0, Count(Gateway.LogSince(log), "Moved mail"));
            }
        }

        /// <summary>The address is saved to the account: the gateway's /settings returns it.</summary>
        [Fact]
        public void EmailReplySavesTheAddressToTheAccountAndClearsItWhenOff()
        {
            // Reads FW_MMS_TO from the gateway's /settings XML for the broke account; it runs anew
            // on each call, so each assert sees the current value.
            Func<string> saved = () => XElement.Parse(new WebClient().DownloadString("http://" + Gateway.Server + "/settings?user=broke&password=secret")).Element("FW_MMS_TO").Value;
            using (Host host = new Host(password: null).Login("broke", "secret").Then(Email("me@example.org", "OK")))
            {
                // Succeeds because the login dialog was already answered in this host.
                Assert.True(Globals.TryLogin()); // signed in earlier in the session
                host.Click(Reply);
                Assert.Equal("me@example.org", saved());
                // Turning the toggle off clears the account's address to "" and stores 0 under the
                // Reply registry value.
                host.Click(Reply);
                Assert.Equal("", saved());
                Assert.Equal(0, Host.RegInt(Reply));
                Assert.Equal(new[] { "Login", "Email" }, host.Shown);
            }
        }

        [Theory]
        [InlineData("not-an-address", "OK")]
        [InlineData("me@example.org", "Cancel")]
        public void EmailReplyRefusedKeepsTheAccountAddressAndStaysOff(string typed, string button)
        {
            // The first Email handler refuses, either with an invalid address and OK or with
            // Cancel. The second handler answers the repeated prompt with Cancel.
            using (Host host = new Host(password: null).Login("demo", "secret").Then(Email(typed, button)).Then(Email("", "Cancel")))
            {
                Assert.True(Globals.TryLogin());
                host.Click(Reply);
                // After the refusal the account keeps its existing address.
                Assert.Equal("demo@example.com", Globals.UserInternetSettings.FwMmsToAddress);
                host.Click(Reply); // still off: asks again
                Assert.Equal(new[] { "Login", "Email", "Email" }, host.Shown);
            }
        }
    }
}
