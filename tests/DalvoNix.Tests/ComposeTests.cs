/*
 * Drives the add-in's compose-window ribbon callbacks and its 2003 command bar through a test
 * host, then checks labels, images, visibility, combo choices, dialogs, attachments and what a
 * send hands to the gateway. Compose sets up each case. On hosts not numbered 11.x it loads the
 * compose ribbon XML and runs its onLoad with a HostRibbonUI. It then opens a mail to an SMS
 * recipient and waits for the registry value splitSmsUser to appear under the host's key. Tests
 * reach callbacks by control id through Compose.Call, which reads the callback name from that XML
 * and invokes it on the add-in by reflection. Dialogs are answered by Host.Then handlers or by
 * InDialog's polling thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

namespace DalvoNix.Tests
{
    /// <summary>The compose window's ribbon and 2003 toolbar (jobs 15-25).</summary>
    public class ComposeTests
    {
        /// <summary>A compose window to an SMS number, its ribbon driven as Outlook does (GetCustomUI's
        /// onLoad and callbacks); waits for its settings thread; Dispose closes it, then Outlook.</summary>
        class Compose : IDisposable
        {
            public readonly Host Host;
            public readonly MailItem Mail;
            /// <summary>
            /// Receives the onLoad call. Tests read its TakeCalls to see which control ids the
            /// add-in invalidated.
            /// </summary>
            public readonly HostRibbonUI UI = new HostRibbonUI();
            /// <summary>
            /// Stays empty for version 11 hosts, so Call can only be used where a ribbon was
            /// loaded.
            /// </summary>
            readonly XmlDocument xml = new XmlDocument();

            public Compose(Host host, string subject = "Hi", string body = "Call me")
            {
                Host = host;
                if (!host.App.Version.StartsWith("11."))
                {
                    xml.LoadXml(host.AddIn.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
                    Invoke(xml.DocumentElement.GetAttribute("onLoad"), UI);
                }
                Mail = (MailItem)host.App.CreateItem(OlItemType.olMailItem);
                Mail.Display(false);
                Mail.Recipients.Add("SMS-15550000001@sms.example.net").Resolve();
                Mail.Subject = subject;
                Mail.Body = body;
                // Until gives up after about five seconds and its result is ignored here, so the
                // constructor returns even if the settings value never appears.
                Until(() => Registry.GetValue(@"HKEY_CURRENT_USER\" + Host.Key, "splitSmsUser", null) != null);
            }

            public object Call(string id, string callback, params object[] args)
            {
                // XPath takes the first element anywhere with this id. An unknown id gives null,
                // and the next line then throws NullReferenceException.
                XmlElement e = (XmlElement)xml.SelectSingleNode("//*[@id='" + id + "']");
                HostRibbonControl control = new HostRibbonControl { Id = id, Tag = e.GetAttribute("tag"), Context = Host.App.ActiveInspector() };
                // The control always goes first, followed by the test's extra arguments. For
                // example, onChange gets (control, text), a toggle's onAction gets (control,
                // pressed) and getItemLabel gets (control, index).
                return Invoke(e.GetAttribute(callback), new object[] { control }.Concat(args).ToArray());
            }

            object Invoke(string method, params object[] args)
            {
                // Looks the callback up on Connect by name alone. A name with more than one public
                // overload makes GetMethod throw AmbiguousMatchException.
                return typeof(Connect).GetMethod(method).Invoke(Host.AddIn, args);
            }

            /// <summary>
            /// Each attachment as its file name, a space and its size, as in "Multimedia.tmmms
            /// 1234", which the tests match by prefix or pattern.
            /// </summary>
            public string[] Attached { get { return Mail.Attachments.Cast<Attachment>().Select(a => a.FileName + " " + a.Size).ToArray(); } }

            public string Send()
            {
                // The log length is remembered before sending, so LogSince returns only what this
                // send wrote.
                long log = Gateway.LogLength;
                ((_MailItem)Mail).Send();
                // Fails if Shown holds anything at all, including entries from before the send;
                // callers that showed dialogs earlier must clear it first.
                Assert.Empty(Host.Shown);
                return Gateway.LogSince(log);
            }

            public void Dispose()
            {
                ((InspectorClass)Mail.GetInspector).Close(OlInspectorClose.olDiscard);
                Host.Dispose();
            }
        }

        internal static bool Until(Func<bool> done)
        {
            // Checks up to 100 times. The sleep sits in the increment, so the 50 ms waits come
            // only after a failed check, about five seconds in all. A time-out returns false
            // instead of throwing.
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
                if (done())
                    return true;
            return false;
        }

        /// <summary>Acts in the modeless dialog of this title once it shows, then closes it.</summary>
        static void InDialog(string title, Action<Form> act)
        {
            // The thread is started before the callback that opens the dialog and polls for a
            // visible form with exactly this title. act and Close run on the form's own thread
            // through Invoke. Exceptions from act are swallowed, and if no such form shows in
            // time, nothing is done.
            new Thread(() =>
            {
                Form f = null;
                if (Until(() => (f = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == title && x.Visible)) != null))
                    f.Invoke((MethodInvoker)(() => { try { act(f); } catch { } if (!f.IsDisposed) f.Close(); }));
            }) { IsBackground = true }.Start();
        }

        const string Abp = @"HKEY_CURRENT_USER\Software\TeleMessage\ABP", Counter = "SMSCharactersCounterButton", Delay = "DelayDeliveryToggle";

        static object DefaultResolveDevice()
        {
            return Registry.GetValue(Abp, "DefaultResolveDevice", null);
        }

        [Fact]
        public void RibbonTakesLabelsHintsImagesAndVisibilityFromTheSettings()
        {
            using (Files.Ini("Resources", "SMSMMSCommonTabLabel", "Texting"))
            using (Files.Ini("TeleMessage", "ShowDelayDelivery", "0"))
            using (Compose c = new Compose(new Host()))
            {
                // The ini value renames the tab, and ShowDelayDelivery=0 hides the delay toggle
                // while the voice button stays visible.
                Assert.Equal("Texting", c.Call("SMSMMSCommonTab", "getLabel"));
                Assert.Equal("Set time for delivering the message in the future", c.Call(Delay, "getSupertip"));
                Assert.Equal("ico:mms_composer", c.Call("MMSComposer", "getImage").ToString());
                Assert.False((bool)c.Call(Delay, "getVisible"));
                Assert.True((bool)c.Call("RecordVoiceButton", "getVisible"));
            }
        }

        [Fact]
        public void CounterShowsSubjectAndBodyLengthAndFollowsTheText()
        {
            using (Compose c = new Compose(new Host(), " Hi ", "Hello world\r\n"))
            {
                c.Call(Counter, "onAction");
                // The subject " Hi " counts as 2 and the body "Hello world\r\n" as 11, giving 13.
                // After the body becomes 300 letters, 2 + 300 = 302, which needs 2 messages.
                Assert.Equal("Characters: 13", c.Call(Counter, "getLabel"));
                c.Mail.Body = new string('a', 300);
                c.Call(Counter, "onAction");
                Assert.Equal("Characters: 302 (2 SMS)", c.Call(Counter, "getLabel"));
                // Pressing the counter invalidates its control so the host asks for the label
                // again; TakeCalls shows that id.
                Assert.Contains(Counter, c.UI.TakeCalls());
            }
        }

        [Fact]
        public void BalanceLabelShowsTheGatewayBalance()
        {
            using (Compose c = new Compose(new Host()))
            {
                // The balance arrives in the background. The test waits until the add-in
                // invalidates the balance button, then compares its label with a fresh settings
                // request to the gateway.
                Assert.True(Until(() => c.UI.TakeCalls().Contains("TMAccountBalanceButton")));
                string settings = new WebClient().DownloadString("http://" + Gateway.Server + "/settings?user=demo&password=secret");
                Assert.Equal("Balance: " + XElement.Parse(settings).Element("BALANCE").Value, c.Call("TMAccountBalanceButton", "getLabel"));
            }
        }

        [Fact]
        public void ReplyToChoiceIsUsedByTheNextSend()
        {
            using (Compose c = new Compose(new Host()))
            {
                // The choice is passed as the label of item 1, which the next line shows is
                // "Mobile phone"; the send then carries rtMobilePhone.
                c.Call("Reply2Combo", "onChange", c.Call("Reply2Combo", "getItemLabel", 1));
                Assert.Equal("Mobile phone", c.Call("Reply2Combo", "getText"));
                Assert.Contains("reply-to: rtMobilePhone", c.Send());
            }
        }

        [Fact]
        public void UnknownReplyToTextKeepsThePreviousChoiceForTheSend()
        {
            using (Compose c = new Compose(new Host()))
            {
                c.Call("Reply2Combo", "onChange", "Email");
                c.Call("Reply2Combo", "onChange", "Pager");
                Assert.Equal("Pager", c.Call("Reply2Combo", "getText"));
                // "Email" is a known choice and "Pager" is not. The combo shows the last text
                // typed, but the send keeps the last known choice.
                Assert.Contains("reply-to: rtEmail", c.Send());
            }
        }

        [Fact]
        public void TreatNumbersAsChoiceIsStoredAsDefaultResolveDevice()
        {
            using (Compose c = new Compose(new Host()))
            {
                c.Call("TreatNumberAsCombo", "onChange", c.Call("TreatNumberAsCombo", "getItemLabel", 1));
                // Item 1, "SMS", is stored in the registry as device 1.
                Assert.Equal(1, DefaultResolveDevice());
                Assert.Equal("SMS", c.Call("TreatNumberAsCombo", "getText"));
            }
        }

        [Fact]
        public void UnknownStoredDeviceTypeBecomesLetMeChoose()
        {
            // A new Outlook process: the combo text, kept per process, is read again.
            typeof(MailItemMngr).GetField("__TreatNumbersAsGetText", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            using (Compose c = new Compose(new Host()))
            {
                // 9 is not a device type the combo knows, so reading the text shows "Let me
                // choose" and writes 0 back to the registry.
                Registry.SetValue(Abp, "DefaultResolveDevice", 9);
                Assert.Equal("Let me choose", c.Call("TreatNumberAsCombo", "getText"));
                Assert.Equal(0, DefaultResolveDevice());
            }
        }

        [Theory]
        [InlineData("TMSettingsButton", "Connection Settings")]
        [InlineData("TMAddresBookButton", "OnRibbon: OnRibbonTMAddresBookButton")]
        public void ButtonsOpenTheirDialog(string id, string shown)
        {
            // The Then handler closes the dialog the button opens and returns true. Shown.Single
            // then proves exactly one dialog was recorded, and its text begins with the expected
            // caption.
            using (Compose c = new Compose(new Host().Then(f => { f.Close(); return true; })))
            {
                c.Call(id, "onAction");
                Assert.StartsWith(shown, c.Host.Shown.Single());
            }
        }

        [Fact]
        public void ComposedMultimediaIsAttachedAndDiscardRemovesIt()
        {
            using (Compose c = new Compose(new Host()))
            {
                // First pass: text typed into SlideText and OK attach one .tmmms file. Second
                // pass: Discard leaves no attachment.
                InDialog("MMS Composer", f => { f.Controls.Find("SlideText", true)[0].Text = "Hello"; Host.Click(f, "OK"); });
                c.Call("MMSComposer", "onAction");
                Assert.StartsWith("Multimedia.tmmms ", c.Attached.Single());
                InDialog("MMS Composer", f => Host.Click(f, "Discard"));
                c.Call("MMSComposer", "onAction");
                Assert.Empty(c.Attached);
            }
        }

        [Fact]
        public void RecordingIsAttached()
        {
            using (Compose c = new Compose(new Host()))
            {
                InDialog("Voice Recorder", f => { Host.Click(f, "Record"); Host.Click(f, "OK"); });
                c.Call("RecordVoiceButton", "onAction");
                // The file name starts with "Rec" and ends in ".wav", with a size of at least four
                // digits, that is 1000 bytes or more.
                Assert.Matches(@"^Rec.*\.wav \d{4,}$", c.Attached.Single());
            }
        }

        [Fact]
        public void DelayDeliveryScheduleGoesWithTheSend()
        {
            // A fixed local time. The send reports it converted to UTC with seconds, for example
            // "2031-05-06 07:08:09" shifted by the local offset.
            DateTime when = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Local);
            Func<Form, bool> pick = f =>
            {
                foreach (DateTimePicker picker in Host.All(f).OfType<DateTimePicker>())
                    picker.Value = when;
                return Host.Click(f, "OK");
            };
            // Handlers are queued in order: pick the time, press Cancel, pick the time again.
            using (Compose c = new Compose(new Host().Then(pick).Then(f => Host.Click(f, "Cancel")).Then(pick)))
            {
                c.Call(Delay, "onAction", true);
                Assert.True((bool)c.Call(Delay, "getPressed"));
                Assert.Equal("ico:i16_checked", c.Call(Delay, "getImage").ToString());
                c.Call(Delay, "onAction", false);
                Assert.False((bool)c.Call(Delay, "getPressed"));
                Assert.Equal("ico:i16_unchecked", c.Call(Delay, "getImage").ToString());
                c.Call(Delay, "onAction", true);
                // Cleared because Send asserts Shown is empty, and the toggle calls above recorded
                // their dialogs.
                c.Host.Shown.Clear();
                Assert.Contains("schedule: " + when.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + " UTC", c.Send());
            }
        }

        [Theory]
        [InlineData(" Hello ", 0, "Characters: 5")]
        [InlineData("", 161, "Characters: 161 (2 SMS)")]
        public void CounterCountsSubjectOnlyAndLabelsMoreThanOneSms(string subject, int length, string label)
        {
            using (Compose c = new Compose(new Host(), subject, new string('a', length)))
            {
                c.Call(Counter, "onAction");
                Assert.Equal(label, c.Call(Counter, "getLabel"));
            }
        }

        [Fact]
        public void Outlook2003ComposeToolbarReachesTheSameHandlers()
        {
            using (Compose c = new Compose(new Host(version: "11.0.0.0").Then(f => { f.Close(); return true; })))
            {
                CommandBar bar = ((InspectorClass)c.Mail.GetInspector).CommandBars.Cast<CommandBar>().Single(b => b.Name == "TelemessageToolbar");
                // On 11.0 the ribbon ids also name the toolbar controls, as the start of their
                // Parameter followed by "_Id=".
                Func<string, CommandBarControl> control = id => bar.Controls.Cast<CommandBarControl>().Single(x => x.Parameter.StartsWith(id + "_Id="));
                Assert.True(bar.Visible);
                Assert.Equal("Connection Settings", control("TMSettingsButton").Caption);
                control("TMSettingsButton").Execute();
                Assert.StartsWith("Connection Settings", c.Host.Shown.Single());
                CommandBarComboBox combo = (CommandBarComboBox)control("TreatNumberAsCombo");
                // A command bar combo's ListIndex counts from 1, so item 4 is the fourth entry.
                // The ribbon's getItemLabel counts from 0, where item 1 stored device 1, so this
                // choice stores device 3.
                combo.ListIndex = 4;
                combo.Execute();
                Assert.Equal(3, DefaultResolveDevice());
            }
        }

        [Fact]
        public void ComposeWindowsClosedWhileFetchingSettingsLeaveTheGatewayReachable()
        {
            using (Host host = new Host())
            {
                // Six compose windows are opened and discarded at once, without waiting for the
                // settings value that Compose waits for.
                for (int i = 0; i < 6; i++)
                {
                    MailItem mail = (MailItem)host.App.CreateItem(OlItemType.olMailItem);
                    mail.Display(false);
                    ((InspectorClass)mail.GetInspector).Close(OlInspectorClose.olDiscard);
                }
                // A direct settings fetch made after those closings must still report Success.
                TM.Config.Globals.UserInternetSettings.GetUserSettingsFromServer();
                Assert.Equal("Success", TM.Config.Globals.UserInternetSettings.Error);
            }
        }
    }
}
