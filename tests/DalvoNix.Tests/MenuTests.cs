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
            using (Host host = new Host(password: "wrong").Press("OK").Press("Cancel"))
            {
                host.Click("TMT.Outlook.Send_SMS");
                Assert.Null(host.App.ActiveInspector());
                Assert.Contains("Invalid password", host.Shown[0]);
                Assert.StartsWith("Login", host.Shown[1]);
            }
        }

        [Theory]
        [InlineData("TMM.AccountUsage", "page/Usage?user=demo")]
        [InlineData("TMT.MMBOX", "page/MMBox?user=demo")]
        [InlineData("TMM.ForgotYourPassword", "page/Forgot_your_password?user=")]
        public void AccountPagesOpenTheirUrl(string id, string url)
        {
            using (Host host = new Host(user: id == "TMM.ForgotYourPassword" ? null : "demo"))
            {
                long log = Files.LogLength;
                host.Click(id);
                Assert.Contains(url, Files.LogSince(log));
                Assert.Empty(host.Shown);
            }
        }

        [Fact]
        public void ChangeAccountStoresTheNewLogin()
        {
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
            string mms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telemessage", "MMS");
            using (Host host = new Host())
            {
                ((MailItem)host.App.CreateItem(OlItemType.olMailItem)).Display(false);
                Assert.NotEmpty(Directory.GetDirectories(mms));
            }
            Assert.Empty(Directory.GetDirectories(mms));
        }

        [Fact]
        public void ToolbarPlacementSurvivesRestart()
        {
            using (Host host = new Host())
                host.Control("TMT.Outlook.Send_SMS").Parent.Top = 123;
            using (Host host = new Host())
                Assert.Equal(123, host.Control("TMT.Outlook.Send_SMS").Parent.Top);
        }
    }
}
