/*
 * Clicks the main window's menu and toolbar controls by tag inside a Host and checks what each
 * command left behind. This covers the dialogs in Host.Shown, Outlook inspectors, registry values
 * under Host.Key, browser launches, compose temp folders and toolbar position. Answers for
 * expected dialogs are queued with Press, Login or Then before the clicks. Tests that change
 * process-wide state, such as the BROWSER variable or an ini entry through Files.Ini, undo it when
 * they finish.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;
using Office = Microsoft.Office.Core;

namespace DalvoNix.Tests
{
    /// <summary>The main window's menu and toolbar commands (jobs 2-9, 13, 14).</summary>
    public class MenuTests
    {
        [Fact]
        public void SendSmsOpensComposeWindowAfterLogin()
        {
            // Login answers the login dialog. Shown holds nothing else, so no further prompt comes
            // before the compose window.
            using (Host host = new Host(password: null).Login("demo", "secret"))
            {
                host.Click("TMT.Outlook.Send_SMS");
                Assert.NotNull(host.App.ActiveInspector());
                Assert.Equal(new[] { "Login" }, host.Shown);
            }
        }

        [Fact]
        public void CancelledLoginOpensNothing()
        {
            // OK dismisses the "Invalid password" message and Cancel closes the login dialog that
            // follows, so Send_SMS opens no inspector.
            using (Host host = new Host(password: "wrong").Press("OK").Press("Cancel"))
            {
                host.Click("TMT.Outlook.Send_SMS");
                Assert.Null(host.App.ActiveInspector());
                Assert.Contains("Invalid password", host.Shown[0]);
                Assert.StartsWith("Login", host.Shown[1]);
            }
        }

        /// <summary>The page goes to the web browser: BROWSER, which xdg-open runs, records the URL.</summary>
        [Theory]
        [InlineData("TMM.AccountUsage", "demo", "Usage?user=demo&password=secret")]
        [InlineData("TMM.Help", null, "Help?user=&password=")]
        public void AccountPagesOpenInTheBrowser(string id, string user, string page)
        {
            // GetTempFileName creates an empty file, which is overwritten with a shell script that
            // writes its first argument into the .url file.
            string browser = Path.GetTempFileName(), received = browser + ".url";
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + received + "\n");
            Environment.SetEnvironmentVariable("BROWSER", browser);
            try
            {
                // The script must be executable before the browser launcher can run it.
                System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
                using (Host host = new Host(user, user == null ? null : "secret"))
                {
                    host.Click(id);
                    // The browser runs in a separate process, so this polls until the .url file
                    // has content instead of reading it at once.
                    Assert.True(ComposeTests.Until(() => File.Exists(received) && new FileInfo(received).Length > 0));
                    // With no user the login parts are empty, giving "Help?user=&password=".
                    Assert.Equal("http://" + Gateway.Server + "/page/" + page, File.ReadAllText(received).Trim());
                    Assert.Empty(host.Shown);
                }
            }
            finally
            {
                // Clearing BROWSER in finally keeps later tests from launching the script, even
                // when an assert fails.
                Environment.SetEnvironmentVariable("BROWSER", null);
            }
        }

        [Fact]
        public void ChangeAccountStoresTheNewLogin()
        {
            // Login("broke", "secret") answers the login dialog the command opens; the new name
            // must then be stored in the registry.
            using (Host host = new Host().Login("broke", "secret"))
            {
                host.Click("TMM.ChangeAccount_Login");
                Assert.Equal("broke", Registry.GetValue(@"HKEY_CURRENT_USER\" + Host.Key, "UserName", null));
            }
        }

        [Theory]
        [InlineData("OK", null)]
        [InlineData("Cancel", "secret")]
        public void LockAccountAsksFirst(string answer, string passwordLeft)
        {
            // The queued answer goes to the sign-out question. OK removes the stored password
            // (null), while Cancel leaves "secret".
            using (Host host = new Host().Press(answer))
            {
                host.Click("TMM.Logout");
                Assert.Contains("Sign out of DalvoNix?", host.Shown.Single());
                Assert.Equal(passwordLeft, Registry.GetValue(@"HKEY_CURRENT_USER\" + Host.Key, "Password", null));
            }
        }

        [Theory]
        [InlineData("TMM.ConnectionSettings", "Connection Settings")]
        [InlineData("TMM.About", "About")]
        [InlineData("TMM.Options", "Not Impemented yet: TMM.Options")]
        public void DialogsOpen(string id, string shown)
        {
            // The handler closes whatever form appears, so each command's dialog is recorded once
            // in Shown and then dismissed.
            using (Host host = new Host().Then(f => { f.Close(); return true; }))
            {
                host.Click(id);
                Assert.StartsWith(shown, host.Shown.Single());
            }
        }

        [Fact]
        public void ChargeNotificationsToggleStoresTheDialogState()
        {
            using (Host host = new Host())
            {
                host.Click("TMM.ReenableCostMessage");
                Assert.Equal(1, Host.RegInt("CheckBoxDlg_charge_alert"));
            }
        }

        [Fact]
        public void HiddenControlsAreNotCreated()
        {
            // The ini entry is set before the Host starts, and disposing the outer using restores
            // it after the Host is gone.
            using (Files.Ini("TeleMessage", "BulkMMSVisible", "0"))
            using (Host host = new Host())
            {
                Assert.Null(host.Control("TMT.Outlook.Bulk_MMS"));
                Assert.NotNull(host.Control("TMT.Outlook.Bulk_SMS"));
            }
        }

        [Fact]
        public void ShutdownRemovesComposeTempFolders()
        {
            // Compose temp folders are created under ApplicationData\Telemessage\MMS.
            string mms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telemessage", "MMS");
            using (Host host = new Host())
            {
                ((MailItem)host.App.CreateItem(OlItemType.olMailItem)).Display(false);
                // Displaying a new mail creates at least one folder there.
                Assert.NotEmpty(Directory.GetDirectories(mms));
            }
            // Checked after the Host is disposed, that is, after shutdown.
            Assert.Empty(Directory.GetDirectories(mms));
        }

        /// <summary>Each main window keeps its own menu and toolbar.</summary>
        [Fact]
        public void ClosingASecondWindowRemovesOnlyItsOwnMenuAndToolbar()
        {
            using (Host host = new Host())
            {
                Explorer second = host.App.OpenExplorer();
                // Looks on the second window's own menu bar for the control tagged "TMM.GarraVo".
                Func<bool> secondHasMenu = () => second.CommandBars.ActiveMenuBar.Controls.Cast<Office.CommandBarControl>().Any(c => c.Tag == "TMM.GarraVo");
                Assert.True(secondHasMenu());
                second.Close();
                Assert.False(secondHasMenu());
                // The first window's menu and toolbar survive the second window's closing.
                Assert.NotNull(host.Control("TMM.About"));
                Assert.NotNull(host.Control("TMT.Outlook.Send_SMS"));
            }
        }

        [Fact]
        public void ToolbarPlacementSurvivesRestart()
        {
            // The toolbar holding Send_SMS is moved in the first host; a fresh host must read back
            // the same Top of 123.
            using (Host host = new Host())
                host.Control("TMT.Outlook.Send_SMS").Parent.Top = 123;
            using (Host host = new Host())
                Assert.Equal(123, host.Control("TMT.Outlook.Send_SMS").Parent.Top);
        }
    }
}
