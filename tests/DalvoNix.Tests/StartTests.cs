using Xunit;
using Office = Microsoft.Office.Core;

namespace DalvoNix.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsMenuAndToolbarWithIniCaptions()
        {
            using (Host host = new Host())
            {
                // Ids match control tags by prefix, searched inside popups too.
                Assert.Equal("Home Site", host.Control("TMM.OpenSite").Caption);
                Assert.Equal("About", host.Control("TMM.About").Caption);
                Assert.Equal("Send an SMS to many recipients", host.Control("TMT.Outlook.Bulk_SMS").TooltipText);
                Assert.True(host.App.FindFolder("DalvoNix Sent").WebViewOn);
            }
        }
    }
}
